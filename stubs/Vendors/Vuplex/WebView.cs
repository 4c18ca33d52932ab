// Stand-in for the Vuplex 3D WebView plug-in (Vuplex.WebView): a plain web view that holds the URL it
// was told to load, records the messages posted to the page and lets a host emit a message as if the
// page had sent it. No page is loaded or run.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Vuplex.WebView
{
	public class EventArgs<T> : EventArgs
	{
		public T Value { get; }

		public EventArgs(T value)
		{
			Value = value;
		}
	}

	public interface IWebView
	{
		event EventHandler<EventArgs<string>> MessageEmitted;
		Task Init(int width, int height);
		void LoadUrl(string url);
		Task WaitForNextPageLoadToFinish();
		void PostMessage(string data);
		void Dispose();
	}

	public static class Web
	{
		/// <summary>The web view made by the last CreateWebView, for the host to act as the page.</summary>
		public static StandInWebView LastCreated { get; private set; }
		public static bool AutoplayEnabled { get; private set; }
		public static bool CameraAndMicrophoneEnabled { get; private set; }

		public static IWebView CreateWebView()
		{
			LastCreated = new StandInWebView();
			return LastCreated;
		}

		public static void ClearAllData() { }
		public static void SetUserAgent(bool mobile) { }
		public static void SetAutoplayEnabled(bool enabled) { AutoplayEnabled = enabled; }
		public static void SetCameraAndMicrophoneEnabled(bool enabled) { CameraAndMicrophoneEnabled = enabled; }
		public static void EnableRemoteDebugging() { }
	}

	public class StandInWebView : IWebView
	{
		public event EventHandler<EventArgs<string>> MessageEmitted;
		public bool IsInitialized { get; private set; }
		public bool IsDisposed { get; private set; }
		public string Url { get; private set; }
		/// <summary>How often LoadUrl was called (a reload counts).</summary>
		public int LoadCount { get; private set; }
		public readonly List<string> PostedMessages = new List<string>();
		TaskCompletionSource<bool> nextLoad = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		bool loadNotWaitedFor;

		public Task Init(int width, int height)
		{
			IsInitialized = true;
			return Task.CompletedTask;
		}

		/// <summary>No page is fetched: the load counts as finished at once.</summary>
		public void LoadUrl(string url)
		{
			Url = url;
			LoadCount++;
			loadNotWaitedFor = true;
			var finished = nextLoad;
			nextLoad = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			finished.TrySetResult(true);
		}

		/// <summary>Completes at the next load, or at once for a load that finished since the last wait.</summary>
		public Task WaitForNextPageLoadToFinish()
		{
			if (loadNotWaitedFor)
			{
				loadNotWaitedFor = false;
				return Task.CompletedTask;
			}
			return nextLoad.Task;
		}

		public void PostMessage(string data)
		{
			if (!IsDisposed)
				PostedMessages.Add(data);
		}

		/// <summary>Host side: the page sends a message to the app.</summary>
		public void EmitMessage(string message)
		{
			MessageEmitted?.Invoke(this, new EventArgs<string>(message));
		}

		public void Dispose()
		{
			IsDisposed = true;
		}
	}
}
