/*
 * Checks that networked room components connected to a loopback room server apply shared state. A
 * web view fills the local user's alias and role into a shared URL. Stage directions apply role
 * and avatar only to the matching local user and remove the others. A lever puzzle raises and
 * lowers a door as the levers match or differ. Each test builds its objects inactive, sets the
 * network name and registration mode, and only then activates them. It then pumps frames until the
 * component reports ready.
 */
using IxsaRa.Core;
using IxsaRa.Tests.Behavior;
using IxsaRa.Tests.TelneMex;
using TelneMex;
using UnityEngine;
using Vuplex.WebView;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>Networked content loaders in a room (room server on loopback).</summary>
    [Collection("Engine")]
    public class RoomContentTests : NetTest
    {
        /// <summary>
        /// The $USERNAME$ and $ROLE$ placeholders in the shared URL must be filled from the local
        /// user's alias and role before the web view loads it.
        /// </summary>
        [Fact]
        public void WebViewLoadsTheSharedUrlWithTheLocalUsersNameAndRole()
        {
            // The user manager and the local user's alias and role exist before the connection and
            // the panel, because the expected URL is built from exactly these values.
            new GameObject("UserManager").AddComponent<UserManager>();
            UserManager.instance.GetLocalUser().SetUserAlias("anna");
            UserManager.instance.GetLocalUser().SetUserRole("Trainer");

            Connect("NetworkConnection");
            GameObject root = SceneFields.InactiveRoot("WebPanel");
            root.AddComponent<WebView>();
            // The prefab sits on the child "Canvas"; its WebView is cast at the end to read back
            // the URL it was given.
            var prefab = root.Child("Canvas").AddComponent<CanvasWebViewPrefab>();
            var holder = root.AddComponent<NetworkBehaviourCollection>();
            holder.networkName = "WebPanel";
            holder.registrationMode = NetworkRegistrationMode.FromLocal;
            root.SetActive(true);
            // Pump steps frames until the condition holds; it returns false if readiness never
            // arrives, and that fails the test.
            Assert.True(Pump(() => holder.IsReady()));

            // Trace: with alias "anna" and role "Trainer", "u=$USERNAME$&r=$ROLE$" must become
            // "u=anna&r=Trainer".
            holder.SetPropertyValueFromString("url", "http://127.0.0.1/board?u=$USERNAME$&r=$ROLE$");
            // Three frames are given for the property change to reach the web view before its URL
            // is read.
            Frames(3);
            Assert.Equal("http://127.0.0.1/board?u=anna&r=Trainer", ((StandInWebView)prefab.WebView).Url);
        }

        /// <summary>
        /// Only the direction whose alias matches the local user may apply its role and avatar; the
        /// direction for any other alias must destroy its own object.
        /// </summary>
        [Fact]
        public void StageDirectionForTheLocalUserSetsRoleAndAvatarOthersRemoveThemselves()
        {
            new GameObject("UserManager").AddComponent<UserManager>();
            UserManager.instance.GetLocalUser().SetUserAlias("anna");
            Connect("NetworkConnection");
            // Every direction carries the same role "Observer" and avatar path "Avatars/Robot", so
            // the alias alone decides which one acts.
            StageDirection Direction(string alias)
            {
                GameObject go = SceneFields.InactiveRoot("Direction-" + alias);
                var d = go.AddComponent<StageDirection>();
                d.networkName = go.name;
                d.registrationMode = NetworkRegistrationMode.FromLocal;
                d.initialUserAlias = alias;
                d.initialRole = "Observer";
                d.initialAvatarAssetPath = "Avatars/Robot";
                go.SetActive(true);
                return d;
            }
            StageDirection mine = Direction("anna"), other = Direction("bob");
            Assert.True(Pump(() => mine.IsReady() && other.IsReady()));
            // The role and avatar path on the local user come from the "anna" direction, because
            // the local alias is "anna".
            Assert.Equal("Observer", UserManager.instance.GetLocalUser().GetUserRole());
            Assert.Equal("Avatars/Robot", UserManager.instance.GetLocalUser().GetAvatarType());
            // Unity's overloaded == reports a destroyed object as null, so this waits up to 100
            // frames for the "bob" direction to remove itself.
            Assert.True(Pump(() => other == null, 100));
            Assert.True(mine != null);
        }
    
        /// <summary>
        /// Door heights are checked after each lever move to show that the door rises only when
        /// both levers agree on a step and drops on a wrong section.
        /// </summary>
        [Fact]
        public void LeverPuzzleRaisesTheDoorOnMatchingLeversAndLowersItOnAMismatch()
        {
            Connect("NetworkConnection");
            GameObject root = SceneFields.InactiveRoot("LeverGame");
            GameObject door = root.Child("Door");
            // Each lever is a pie menu with four sections, each section an Image plus a UIImage
            // registered offline under its own name.
            PieMenu Lever(string n)
            {
                GameObject l = root.Child(n);
                var menu = Offline.Local(l.AddComponent<PieMenu>(), n);
                for (int i = 0; i < 4; i++)
                {
                    GameObject sec = l.Child(n + "-" + i);
                    sec.AddComponent<UnityEngine.UI.Image>();
                    menu.sections.Add(Offline.Local(sec.AddComponent<IxsaRa.UI.UIImage>(), sec.name));
                }
                return menu;
            }
            GameObject restart = root.Child("Restart");
            restart.AddComponent<UnityEngine.UI.Button>();
            var game = root.AddComponent<RotatingLeverGame>();
            game.networkName = "LeverGame";
            game.registrationMode = NetworkRegistrationMode.FromLocal;
            game.movingDoor = door;
            game.ball = root.Child("Ball");
            game.lever1 = Lever("Lever1");
            game.lever2 = Lever("Lever2");
            game.restartGame = Offline.Local(restart.AddComponent<IxsaRa.UI.UIButton>(), "Restart");
            root.SetActive(true);
            Assert.True(Pump(() => game.IsReady()));
            // Once the game is ready, it colours the first section of lever 1 yellow.
            Assert.Equal(Color.yellow, game.lever1.sections[0].GetComponent<UnityEngine.UI.Image>().color);

            game.lever2.activeSectionisChange.Invoke(0); // both levers on step 0
            Assert.Equal(0.3f, door.transform.localPosition.y, 4);
            game.lever1.activeSectionisChange.Invoke(1); // step 1 needs both: lever 2 still on 0
            Assert.Equal(0.3f, door.transform.localPosition.y, 4);
            game.lever2.activeSectionisChange.Invoke(3); // wrong section
            // The wrong section lowers the door from 0.3 to 0.2.
            Assert.Equal(0.2f, door.transform.localPosition.y, 4);
            game.lever2.activeSectionisChange.Invoke(1);
            // Once both levers agree on step 1, the door goes from 0.2 to 0.5.
            Assert.Equal(0.5f, door.transform.localPosition.y, 4);
        }
    }
}
