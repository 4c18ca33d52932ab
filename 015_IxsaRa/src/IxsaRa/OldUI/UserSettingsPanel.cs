/*
 * Fills a settings panel from the local user and wires its controls back to the user, once, on the
 * first Update where the inherited initialize flag is true. Children are found by name with a
 * recursive search. Optional children that are missing are skipped, but the name and alias fields
 * have no null check and must exist. Avatar and role buttons step through lists with a signed
 * offset, and the color preview button picks a random color. Edits to the alias and color are
 * written to the local user right away, and the role text follows the user's role-changed event.
 */
using UnityEngine.UI;
using UnityEngine;

using IxsaRa.Utility;
using IxsaRa.UI;
using IxsaRa.Core;
using IxsaRa.People;

using WebSocketSharp;
using System;
using System.Collections.Generic;

namespace IxsaRa.OldUI
{
	public class UserSettingsPanel: SettingsPanel
	{
		UIInputField inputField_UserName;
		UIInputField inputField_UserAlias;

		UIText text_AvatarType;
		Button button_NextAvatar;
		Button button_PrevAvatar;

		UIInputField inputField_AvatarColor;
		UIImageButton button_AvatarColorPreview;

		UIText text_Role;
		Button button_NextRole;
		Button button_PrevRole;

		public UIBoard uiBoard;

		void Update()
		{
			// Clearing the flag after setup matters because each setup run adds listeners again,
			// so a second run would register them twice.
			if (initialize) 
			{
				SetInitialeValues();

				initialize = false;
			}
		}



		protected override void SetInitialeValues()
		{
			// update UserName input field
			inputField_UserName = Utility.Utility.FindRecursive(this.gameObject, "Inputfield_UserName").GetComponent<UIInputField>();
			inputField_UserName.SetText(String.Format("{0}", UserManager.instance.GetLocalUser().GetUserName()) );

			// update UserAlias input field
			inputField_UserAlias = Utility.Utility.FindRecursive(this.gameObject, "Inputfield_UserAlias").GetComponent<UIInputField>();
			// The alias is written only when it is non-empty, so an empty alias leaves the field's
			// existing text.
			if (!(UserManager.instance.GetLocalUser().GetUserAlias()).IsNullOrEmpty())
				inputField_UserAlias.SetText(String.Format("{0}", UserManager.instance.GetLocalUser().GetUserAlias()));
			// The listener goes on the nested TMP input field, so every keystroke updates the
			// user's alias.
			Utility.Utility.FindRecursive(inputField_UserAlias.gameObject, "InputField (TMP)").GetComponent<TMPro.TMP_InputField>().onValueChanged.AddListener(OnUserAliasValueChangedEvent);

			// update AvatarType Text
			GameObject go = Utility.Utility.FindRecursive(this.gameObject, "Text_AvatarType");
			if (go != null) {
				text_AvatarType = go.GetComponent<UIText>();

				// Shows the current avatar once the text is found; SelectNextAvatar calls this
				// again after each change.
				OnSelectedAvatarChanged();
			}

			// update Avatar change Buttons
			go = Utility.Utility.FindRecursive(this.gameObject, "Button_PrevAvatar");
			if (go != null) {
				button_PrevAvatar = go.GetComponent<Button>();
				button_PrevAvatar.onClick.AddListener(() => { SelectNextAvatar(-1); });
			}

			go = Utility.Utility.FindRecursive(this.gameObject, "Button_NextAvatar");
			if (go != null) {
				button_NextAvatar = go.GetComponent<Button>();
				button_NextAvatar.onClick.AddListener(() => { SelectNextAvatar(1); });
			}

			// update AvatarColor button
			go = Utility.Utility.FindRecursive(this.gameObject, "Button_AvatarColorPreview");
			if (go != null) 
			{
				button_AvatarColorPreview = go.GetComponent<UIImageButton>();
				button_AvatarColorPreview.SetImageColor(UserManager.instance.GetLocalUser().GetUserColor());

				Button button = go.GetComponent<Button>();
				button.onClick.AddListener(OnAvatarColorPreviewClickEvent);
			}

			// update AvatarColor input field
			go = Utility.Utility.FindRecursive(this.gameObject, "Inputfield_AvatarColor");
			if (go != null) 
			{
				inputField_AvatarColor = go.GetComponent<UIInputField>();
				// Shown as '#' plus six hex digits, for example #FF0000 for pure red, which is a
				// form TryParseHtmlString reads back.
				inputField_AvatarColor.SetText(String.Format("#{0}", ColorUtility.ToHtmlStringRGB(UserManager.instance.GetLocalUser().GetUserColor())) );

				TMPro.TMP_InputField inputfield = inputField_AvatarColor.GetComponentInChildren<TMPro.TMP_InputField>();
				// Every edit is parsed, and partial input that does not parse is ignored until it
				// forms a valid color.
				inputfield.onValueChanged.AddListener( (string Value) => { OnAvatarColorValueChangedEvent(Value); });
			}

			// update UserRole Text
			go = Utility.Utility.FindRecursive(this.gameObject, "Text_Role");
			if (go != null) {
				text_Role = go.GetComponent<UIText>();

				// The role text is set now and then kept in sync by the user's role-changed event
				// rather than by the buttons.
				OnSelectedRoleChanged(UserManager.instance.GetLocalUser().GetUserRole());

				UserManager.instance.GetLocalUser().userRoleChangedEvent.AddListener(OnSelectedRoleChanged);
			}

			// update user role change Buttons

			go = Utility.Utility.FindRecursive(this.gameObject, "Button_PrevRole");
			if (go != null) {
				button_NextRole = go.GetComponent<Button>();
				button_NextRole.onClick.AddListener(() => { SelectNextRole(-1); });
			}

			go = Utility.Utility.FindRecursive(this.gameObject, "Button_NextRole");
			if (go != null) {
				button_PrevRole = go.GetComponent<Button>();
				button_PrevRole.onClick.AddListener(() => { SelectNextRole(1); });
			}

			// Register UI sounds
			if (uiBoard.gameObject.GetComponent<UIAudioSourceManager>() != null) {
				RegisterUIElementsAudioManager();
			}
		}

		private void RegisterUIElementsAudioManager()
		{
			// The true argument includes inactive children, so hidden controls also get the audio
			// manager.
			UIInteractable[] uiInteractables = this.gameObject.GetComponentsInChildren<UIInteractable>(true);
			foreach (UIInteractable uiInteractable in uiInteractables) {
				uiInteractable.RegisterAudioSourceManager(uiBoard.gameObject.GetComponent<UIAudioSourceManager>());
			}
		}

		void OnUserAliasValueChangedEvent(string text)
		{
			UserManager.instance.GetLocalUser().SetUserAlias(text);
		}

		void SelectNextAvatar(int i = 1)
		{
			List<string> avatarConfigurationNames = AvatarConfigurations.instance.availableAvatarConfigurations;

			// Wraps around: with 3 avatars and the current one at index 0, i = -1 gives (3 + 0 -
			// 1) % 3 = 2, the last one. If the current type is not in the list, IndexOf gives -1,
			// so i = 1 picks index 0.
			int current_index = avatarConfigurationNames.IndexOf(UserManager.instance.GetLocalUser().GetAvatarType());

			string new_avatar = avatarConfigurationNames[(avatarConfigurationNames.Count + current_index + i) % avatarConfigurationNames.Count];

			UserManager.instance.GetLocalUser().SetAvatarType(new_avatar);

			OnSelectedAvatarChanged();
		}

		void OnSelectedAvatarChanged()
		{
			string text = UserManager.instance.GetLocalUser().GetAvatarType();
			text_AvatarType.SetText(text);
		}

		void OnAvatarColorPreviewClickEvent()
		{
			// Hue is unrestricted while saturation and value stay mid-range and alpha is fully
			// opaque; the hex string then goes to both the field and the handler.
			Color randomColor = UnityEngine.Random.ColorHSV(
				0.0f, 1.0f,  // Hue from 0.0 to 1.0
				0.7f, 0.9f,  // Saturation from 0.7 to 0.9
				0.4f, 0.7f,  // Value from 0.4 to 0.7
				1.0f, 1.0f   // Alpha from 1.0 to 1.0
			);

			inputField_AvatarColor.SetText(String.Format("#{0}", ColorUtility.ToHtmlStringRGB(randomColor)));

			// The direct call applies the color to the user and the preview regardless of what the
			// field's SetText triggers.
			OnAvatarColorValueChangedEvent(String.Format("#{0}", ColorUtility.ToHtmlStringRGB(randomColor)));
		}

		void OnAvatarColorValueChangedEvent(string text)
		{
			// When parsing fails, the user color and the preview stay as they were.
			Color color = Color.white;
			if (ColorUtility.TryParseHtmlString(text, out color))
			{
				UserManager.instance.GetLocalUser().SetUserColor(color);
				button_AvatarColorPreview.SetImageColor(color);
			}
		}

		void SelectNextRole(int inc = 1)
		{
			// Stepping the role is left to the user object; the label updates through the
			// role-changed listener added during setup.
			UserManager.instance.GetLocalUser().SelectNextRole(inc);
		}

		void OnSelectedRoleChanged(string value)
		{
			text_Role.SetText(value);
		}

	}
}
