/*
 * At Start, reads the assigned JSON text asset and hands its text to the shared AnimationLinker
 * instance to load the animation data.
 */
using UnityEngine;
using IxsaRa.Core;

public class LoadAnimation : MonoBehaviour
{
    public GameObject rootObj;
    public HighlightSystem highlightSystem;
    public TextAsset file;

    private string json;

    private void Awake()
    {
    }

    private void Start()
    {
        AnimationLinker linker = AnimationLinker.instance;
        json = file.text;
        linker.LoadAnimationFromJson(json);
    }

    private void Update()
    {

    }
}
