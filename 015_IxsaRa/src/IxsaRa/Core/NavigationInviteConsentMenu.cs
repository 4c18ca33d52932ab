/*
 * Shows a consent dialog for one received navigation invite. Awake finds the accept button and the
 * timeout slider among the object's descendants. OpenConsentDialog stores the invite, sizes the
 * slider to the invite's remaining lifetime and starts a countdown coroutine, which destroys the
 * dialog object when the time runs out. Accepting by the button or by AcceptInvite runs the
 * invite's teleport and destroys the dialog at once. Awake must run before OpenConsentDialog,
 * because the slider and button are looked up there.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using IxsaRa.Utility;
using TMPro;


namespace IxsaRa.Core
{
	public class NavigationInviteConsentMenu : MonoBehaviour
	{
		NetworkNavigationInvitePose invitePose = null;
		IEnumerator timeoutCoroutine = null;

		Button button_Accept = null;
		Slider slider_timeout = null;

		void Awake()
        {
			button_Accept = Utility.Utility.FindRecursive(gameObject, "Button_Accept").GetComponent<Button>();
			slider_timeout = Utility.Utility.FindRecursive(gameObject, "Slider_Timeout").GetComponent<Slider>();

			button_Accept.onClick.AddListener(InviteAcceptButtonOnClickEvent);
		}

		public void OpenConsentDialog(NetworkNavigationInvitePose invitePose)
		{
			this.invitePose = invitePose;
			
			float time_to_live = invitePose.GetRemainingLivetime();
			
			slider_timeout.minValue = 0;
			slider_timeout.maxValue = time_to_live;
			slider_timeout.value = time_to_live;
			
			StartTimeoutCoroutine(time_to_live);
		}


		public void SetConsentDialogText(string value)
		{
			button_Accept.GetComponentInChildren<TMP_Text>().text = value;
		}


		#region COROUTINE

		private void StartTimeoutCoroutine(float timer = 10)
		{
			// Stopping the old countdown first matters when the dialog is opened twice: otherwise
			// the older countdown keeps running and destroys the dialog early.
			StopTimeoutCoroutine();
			timeoutCoroutine = TimeoutCoroutine(timer);
			StartCoroutine(timeoutCoroutine);
		}

		private void StopTimeoutCoroutine()
		{
			if (timeoutCoroutine != null) { StopCoroutine(timeoutCoroutine); }
		}

		IEnumerator TimeoutCoroutine(float timeout)
		{
			float _timer = 0; 

			while (true)
			{
				_timer += Time.deltaTime;

				// The slider counts down from maxValue. For example, with a 10 s lifetime the
				// value is 7.5 after 2.5 s, and it reaches 0 or slightly below just before the
				// break.
				slider_timeout.value = slider_timeout.maxValue-_timer;

				if (_timer >= timeout) { break; }
				yield return null;
			}

			DestroyImmediate(this.gameObject);
		}
		#endregion 


		private void InviteAcceptButtonOnClickEvent()
		{
			AcceptInvite();
		}

		public void AcceptInvite()
		{
			// If no invite has been assigned yet, a click does nothing and the dialog stays open.
			if (invitePose != null)
			{
				invitePose.ExecuteInviteTeleport();
				DestroyImmediate(this.gameObject);
			}
		}

		
		public NetworkNavigationInvitePose GetAssignedNavigationInvitePose()
		{
			return invitePose;
		}

	}
}
