/*
 * Abstract base for one scene object that exchanges string messages with a web view. Subclasses
 * send messages through SendMessageToWeb and may override Reload. Instance finds the object lazily
 * and throws if none exists, while Awake keeps the first one across scene loads and destroys any
 * later duplicate. Incoming messages go to the single receiver most recently set.
 */
using UnityEngine;
using System;
using UnityEngine.Events;

namespace TelneMex
{
public abstract class WebViewMessenger : MonoBehaviour
{
	static WebViewMessenger instance;

	public bool isReady;
	public UnityAction<string> messageReceiver;

	public abstract void SendMessageToWeb(string message, bool buffer = true);

	/// <summary>
	/// With createIfNotFound false, returns null if no instance is cached yet, without searching
	/// the scene.
	/// </summary>
	public static WebViewMessenger GetInstance(bool createIfNotFound = true)
	{
		if (instance == null && createIfNotFound)
		{
			instance = FindObjectOfType<WebViewMessenger>();
			if (instance == null)
			{
				throw new Exception("No instance of " + typeof(WebViewMessenger).Name + " found in the scene");
			}
		}
		return instance;
	}

	public static WebViewMessenger Instance
	{
		get
		{
			return GetInstance();
		}
	}

	protected virtual void Awake()
	{
		if (instance != null && instance != this)
		{
			Debug.LogWarning("Trying to instantiate a second instance of " + typeof(WebViewMessenger).Name + ". Additional instance will be destroyed.");
			Destroy(this.gameObject);
			return;
		}

		instance = this;
		DontDestroyOnLoad(this.gameObject);
	}

	public void SetMessageReceiver(UnityAction<string> handler)
	{
		this.messageReceiver = handler;
	}

	protected UnityEvent ready = new UnityEvent();
	/// <summary>
	/// Queued handlers run only when a subclass invokes ready.
	/// </summary>
	public void WhenReady(UnityAction handler)
	{
		if (this.isReady)
			handler();
		else
			ready.AddListener(handler);
	}

	public virtual void Reload()
	{
	}
}
}
