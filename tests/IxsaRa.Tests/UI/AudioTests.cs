using System.Linq;
using IxsaRa.UI;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.UI
{
    /// <summary>UI audio (009): the menu's UIAudioSourceManager, the shared UIAudioSource with PlayAudioOnEvent, and the pressable depth button.</summary>
    [Collection("Engine")]
    public class AudioTests : UiScene
    {
        static GameObject LocalWidget(string name, Transform parent)
        {
            var go = Node(name, parent);
            go.SetActive(false);
            go.AddComponent<Image>();
            Node("Label", go.transform).AddComponent<TextMeshProUGUI>();
            return go;
        }

        [Fact]
        public void MenuAudioManagerRegistersItsControlsAndTheyPlayTheirClips()
        {
            var menu = Node("Menu");
            menu.AddComponent<UIAudioSourceManager>().registerAllUiElementsInMenu = true;
            var click = Resources.Load<AudioClip>("Audio/click");
            var buttonGo = LocalWidget("Ok", menu.transform);
            buttonGo.AddComponent<Button>();
            var button = buttonGo.AddComponent<UIButton>();
            Offline(button);
            button.audioClip = click;
            buttonGo.SetActive(true);
            var toggleGo = LocalWidget("Sound", menu.transform);
            toggleGo.AddComponent<Toggle>();
            var toggle = toggleGo.AddComponent<UIToggle>();
            Offline(toggle);
            toggle.audioClip = Resources.Load<AudioClip>("Audio/switch");
            Frames(1);
            toggleGo.SetActive(true);

            Assert.Same(menu.GetComponent<UIAudioSourceManager>(), button.uiAudioSourceManager);
            Assert.Same(menu.GetComponent<UIAudioSourceManager>(), toggle.uiAudioSourceManager);
            int clicks = 0;
            button.onClick.AddListener(() => clicks++);
            button.button.OnPointerClick(Pointer);
            toggle.ToggleState();
            Assert.Equal(1, clicks);
            Assert.Equal(new[] { "click", "switch" }, AudioOutput.Played.Select(p => p.clip.name));
            Assert.All(AudioOutput.Played, p => Assert.Same(menu.GetComponent<AudioSource>(), p.source));
        }

        [Fact]
        public void DisabledButtonIgnoresClicksAndHover()
        {
            var go = LocalWidget("Ok", null);
            go.AddComponent<Button>();
            var button = go.AddComponent<UIButton>();
            Offline(button);
            go.SetActive(true);
            Frames(1);
            int clicks = 0;
            button.onClick.AddListener(() => clicks++);

            button.SetInteractable(false);
            button.button.OnPointerClick(Pointer);
            button.OnPointerEnter(Pointer);
            Assert.Equal(0, clicks);
            Assert.Equal(UIStyle.instance.GetDisabledColor(ElementStyle.PRIMARY), go.GetComponent<Image>().color);

            button.SetInteractable(true);
            button.button.OnPointerClick(Pointer);
            button.OnPointerEnter(Pointer);
            Assert.Equal(1, clicks);
            Assert.Equal(UIStyle.instance.GetHighlightColor(ElementStyle.PRIMARY), go.GetComponent<Image>().color);
        }

        [Fact]
        public void PlayAudioOnEventIgnoresCallsWithinFiftyMilliseconds()
        {
            var go = new GameObject("Hover sound");
            var player = go.AddComponent<PlayAudioOnEvent>();
            Set(player, "audioClip", Resources.Load<AudioClip>("Audio/hover"));
            player.Play();
            player.Play();
            Frames(1, 0.03f);
            player.Play();
            Frames(1, 0.03f);
            player.Play();
            Assert.Equal(2, AudioOutput.Played.Count);
            Assert.Same(UIAudioSource.instance.GetComponent<AudioSource>(), AudioOutput.Played[0].source);

            UIAudioSource.UpdateVolume(1.5f);
            Assert.Equal(1f, UIAudioSource.instance.GetComponent<AudioSource>().volume);
        }

        [Fact]
        public void DepthButtonSinksWhilePressedByTheHand()
        {
            var go = LocalWidget("Press", null);
            go.AddComponent<Button>();
            var hand = Node("Hand", go.transform).AddComponent<ButtonHandInteractionManager>();
            var button = go.AddComponent<UIDepthButton>();
            Offline(button);
            go.SetActive(true);
            Frames(1);

            hand.OnPointerDown(Pointer);
            Assert.Equal(0f, go.transform.localPosition.z);
            hand.OnPointerUp(Pointer);
            Assert.Equal(new Vector3(0, 0, -5), go.transform.localPosition);
        }
    }
}
