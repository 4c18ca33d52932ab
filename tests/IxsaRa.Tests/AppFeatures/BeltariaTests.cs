/*
 * Tests of the vBELTARIA suction arm, built in code the way its scene holds it, driven by stepping
 * frames and checked through its public getters. BuildArm puts together a five-joint arm, a
 * camera, an IK target and a TaskManager, then wires private fields by name. Objects stay inactive
 * while their components are added and wired, so they wake with their fields already set. The
 * tests then press gamepad actions into the machine states, move the IK target, count nozzle
 * collisions, step through truck and pit sounds, and play a task session that saves a ranked
 * result.
 */
using System.Collections.Generic;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.UI;
using TMPro;
using UnityEngine.InputSystem;
using Mechanics;
using TelneMex;
using UnityEngine;
using vBELTARIA;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The vBELTARIA suction-arm scene, placed the way its scene file holds it, running without a room.</summary>
    [Collection("Engine")]
    public class BeltariaTests : UiScene
    {
        /// <summary>
        /// Positions count as equal within 1 mm, and a failure message shows both vectors.
        /// </summary>
        internal static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-3f, expected + " != " + actual);

        /// <summary>
        /// Creates a named joint under the parent, offset by the local vector, turning about the
        /// axis and limited to the min and max angles in degrees.
        /// </summary>
        static JointControl Joint(string name, Transform parent, Vector3 local, Vector3 axis, float min, float max)
        {
            var go = new GameObject(name);
            // Passing false keeps the local pose, so the offset is measured from the parent joint
            // and not from the world origin.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            var j = go.AddComponent<JointControl>();
            j.axis = axis; j.minAngle = min; j.maxAngle = max;
            return j;
        }

        /// <summary>Arm root, P0 (swing) .. P4 (nozzle) with three 1 m links after the lift joint P1.</summary>
        static (GameObject arm, ArmController controller, IKTargetController targetController, GameObject target, List<JointControl> joints) BuildArm(bool inRoom = false)
        {
            // In a room, each networked component is linked by a name built from its object and
            // type, such as "SuctionArmGST.ArmController". Otherwise it is passed through Offline.
            T Net<T>(T component) where T : NetworkObject
            {
                if (!inRoom) return Offline(component);
                component.registrationMode = NetworkRegistrationMode.Link; // placed in the scene, linked by name
                component.networkName = component.gameObject.name + "." + typeof(T).Name;
                return component;
            }
            // The TaskManager is created inactive so its network settings are in place before it
            // wakes.
            var taskManagerGO = new GameObject("TaskManager");
            taskManagerGO.SetActive(false);
            Net(taskManagerGO.AddComponent<TaskManager>());
            taskManagerGO.SetActive(true);

            // P1 sits 1 m above the swing joint P0 and bends about z. P2, P3 and P4 each follow 1
            // m further along x, so 3 m of links reach out from P1.
            var root = new GameObject("ArmRoot");
            var p0 = Joint("P0", root.transform, Vector3.zero, Vector3.up, -170, 170);
            var p1 = Joint("P1", p0.transform, new Vector3(0, 1, 0), Vector3.forward, -90, 90);
            // P2 and P3 are limited to -100..0 degrees, so each can bend only one way.
            var p2 = Joint("P2", p1.transform, new Vector3(1, 0, 0), Vector3.forward, -100, 0);
            var p3 = Joint("P3", p2.transform, new Vector3(1, 0, 0), Vector3.forward, -100, 0);
            var p4 = Joint("P4", p3.transform, new Vector3(1, 0, 0), Vector3.forward, -180, 180);
            var joints = new List<JointControl> { p0, p1, p2, p3, p4 };

            var camera = new GameObject("Camera");
            // With a yaw of 90 degrees, the camera's forward is +x and its right is -z. The target
            // controller moves the target relative to this camera.
            camera.transform.rotation = Quaternion.Euler(0, 90, 0); // looks along +x
            var target = new GameObject("IKTarget");
            // The target starts at P1's height, 2 m out, within the 3 m reach.
            target.transform.position = new Vector3(2f, 1, 0);
            target.SetActive(false);
            Net(target.AddComponent<NetworkObject>());
            target.SetActive(true);

            // The arm stays inactive until all its components reference one another.
            var arm = new GameObject("SuctionArmGST");
            arm.SetActive(false);
            var ik = arm.AddComponent<BELTARIA_IK>();
            ik.P0 = p0.gameObject; ik.P1 = p1.gameObject; ik.P2 = p2.gameObject; ik.P3 = p3.gameObject; ik.P4 = p4.gameObject; ik.armRoot = root;
            var movement = Net(arm.AddComponent<ArmMovementController>());
            movement.joints = joints;
            var targetController = arm.AddComponent<IKTargetController>();
            Set(targetController, "ikTarget", target);
            Set(targetController, "relativeMovementList", new List<GameObject> { camera });
            var controller = Net(arm.AddComponent<ArmController>());
            Set(controller, "ik", ik);
            Set(controller, "movementCtrl", movement);
            Set(controller, "ikTarget", target);
            // Only in a room does the arm get a Fixture and an input adapter that routes gamepad
            // actions to the three controllers.
            if (inRoom)
            {
                arm.AddComponent<Fixture>();
                var input = arm.AddComponent<ArmInputAdapter>();
                Set(input, "armController", controller);
                Set(input, "armIKController", targetController);
                Set(input, "armMovementController", movement);
            }
            arm.SetActive(true);
            // Three 0.1 s frames let the components start and solve once before the tests read
            // them.
            Frames(3, 0.1f);
            return (arm, controller, targetController, target, joints);
        }

        /// <summary>The application started into the hall scene (login, lobby, room), as the example runs it.</summary>
        static AppStartHost InHallScene()
        {
            var host = new AppStartHost();
            host.EnterHall();
            return host;
        }

        /// <summary>Frames at the wall clock's pace until a server's answer has come, up to 10 s.</summary>
        static bool Within(System.Func<bool> condition) => UnityEngine.StandIn.Player.StepUntil(condition, AppStartHost.Dt, 600, 17);

        /// <summary>
        /// Holds the action for two frames and then releases it for two, so the handler sees both
        /// the press and the release.
        /// </summary>
        static void Tap(string action)
        {
            InputAction a = VRSP_Controls.gamepad.FindAction(action);
            a.Press();
            Frames(2);
            a.Release();
            Frames(2);
        }

        [Fact]
        public void GamepadButtonsDriveTheMachineStatesIntoTheArm()
        {
            using var host = InHallScene();
            // The hall's CollisionControl and MachineStates are linked by name. MachineStates
            // writes its state into the debug text checked below.
            var collisions = new GameObject("CollisionControl");
            collisions.SetActive(false);
            var collisionControl = collisions.AddComponent<CollisionControl>();
            collisionControl.registrationMode = NetworkRegistrationMode.Link;
            collisionControl.networkName = "CollisionControl";
            collisions.SetActive(true);
            var statesGO = new GameObject("MachineStates");
            statesGO.SetActive(false);
            var text = new GameObject("DebugText").AddComponent<TextMeshProUGUI>();
            Set(statesGO.AddComponent<vBELTARIA.MachineStates>(), "debugText", new List<TMP_Text> { text });
            statesGO.SetActive(true);
            var (_, arm, _, _, _) = BuildArm(inRoom: true);
            Assert.True(Within(arm.IsReady)); // linked in the room: an arm with no id yet never hears back about its lock

            Tap("ArmActions/StartSuction"); // the motor is off: no suction
            Assert.Equal(0, arm.GetSuctionStrength());
            Tap("ArmActions/StartMotor");
            Assert.True(Within(() => arm.GetMotorRPM() == 1)); // the motor starts once the room grants the arm's lock
            Tap("ArmActions/StartSuction");
            Assert.Equal(1, arm.GetSuctionStrength()); // the selected strength starts at Low
            // Pressing left from Low (1) wraps around to High (3). The state is read after the
            // press frames, before any frame follows the release.
            VRSP_Controls.gamepad.FindAction("ArmActions/SuctionModeLeft").Press();
            Frames(2);
            VRSP_Controls.gamepad.FindAction("ArmActions/SuctionModeLeft").Release();
            Assert.Equal(3, arm.GetSuctionStrength());
            Assert.Contains("Motor: On\nSuction: On\nSelectedSuctionStrength: High\nEffectiveSuction: High", text.text);

            Tap("ArmActions/StopMotor"); // stopping the motor stops the suction
            Assert.Equal(0, arm.GetMotorRPM());
            Assert.Equal(0, arm.GetSuctionStrength());
            Tap("ArmActions/SwitchToForward");
            Assert.Equal(ArmController.KinematicMode.Forward, arm.GetControlMode());
        }

        [Fact]
        public void IkModeFollowsTheTargetAndSnapsItBackWhenUnreachable()
        {
            // The arm here is offline, so it needs no room lock and starts in inverse kinematics
            // mode.
            var (_, controller, move, target, joints) = BuildArm();
            Assert.Equal(ArmController.KinematicMode.Inverse, controller.GetControlMode());
            controller.TakeOver(); // the operator's "take over" button

            // 3 m/s along the camera's heading (+x) and to its right (-z) for one 0.1 s frame
            move.MoveForwardsBackwards(1);
            move.MoveLeftRight(1);
            Frames(1, 0.1f);
            // One frame gives 0.3 m forward along +x and 0.3 m right along -z, so the target moves
            // from (2, 1, 0) to (2.3, 1, -0.3).
            Near(new Vector3(2.3f, 1, -0.3f), target.transform.position);
            // The solved swing of P0 turns the arm towards the target (atan(0.3 / 2.3)), through the networked angle list.
            Assert.Equal(7.43f, joints[0].GetAngle(), 2);

            for (int i = 0; i < 3; i++) { move.MoveForwardsBackwards(1); Frames(1, 0.1f); } // 2.6, 2.9, then 3.2: beyond the 3 m of links
            // At (2.9, 1, -0.3) the target is about 2.915 m from P1. The next step to 3.2 would
            // put it about 3.214 m away, past the 3 m of links, so the target is put back at 2.9.
            Near(new Vector3(2.9f, 1, -0.3f), target.transform.position);
        }

        [Fact]
        public void NozzleCollisionsAreCountedOncePerContactAndColourTheNozzle()
        {
            var (_, arm, _, _, _) = BuildArm();
            arm.TakeOver(); // only the arm's owner tracks collisions
            // The nozzle is a trigger cube at the origin, with colouring driven by its own
            // CollisionControl.
            var nozzle = GameObject.CreatePrimitive(PrimitiveType.Cube);
            nozzle.name = "Nozzle";
            nozzle.SetActive(false);
            nozzle.GetComponent<Collider>().isTrigger = true;
            var control = Offline(nozzle.AddComponent<CollisionControl>());
            var coloring = nozzle.AddComponent<CollisionColoring>();
            var paint = nozzle.GetComponent<MeshRenderer>();
            paint.material.color = Color.gray;
            Set(coloring, "meshRenderers", new List<MeshRenderer> { paint });
            Set(coloring, "collisionManager", control);
            Set(coloring, "collisionColorCritical", Color.red);
            Set(coloring, "collisionColorUncritical", Color.yellow);
            nozzle.SetActive(true);
            var events = new List<CollisionControl.collisionType>();
            control.nozzleCollisonEvent.AddListener(events.Add);
            Frames(1);

            // Both obstacles are first placed 10 m away and given a frame, so each contact below
            // starts as a new entry. Only the pipe carries the critical tag.
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.transform.position = new Vector3(10, 0, 0);
            var pipe = GameObject.CreatePrimitive(PrimitiveType.Cube);
            pipe.tag = "CriticalCollisionObject";
            pipe.transform.position = new Vector3(-10, 0, 0);
            Frames(1);

            // Unit cubes 0.5 m apart overlap, so the nozzle touches the wall and shows the
            // uncritical colour.
            wall.transform.position = new Vector3(0.5f, 0, 0);
            Frames(1);
            Assert.Equal(Color.yellow, paint.material.color);
            // The critical contact takes over the colour while the wall still touches.
            pipe.transform.position = new Vector3(-0.5f, 0, 0);
            Frames(1);
            Assert.Equal(Color.red, paint.material.color);
            // After both contacts, the expected counts are one total and one critical.
            Assert.Equal((1, 1), (control.GetTotalCollisionCount(), control.GetCriticalCollisionCount()));
            pipe.transform.position = new Vector3(-10, 0, 0);
            wall.transform.position = new Vector3(10, 0, 0);
            // With both obstacles gone, the collision type returns to None and the nozzle gets
            // back its gray.
            Frames(1);
            Assert.Equal(CollisionControl.collisionType.None, control.GetCollisionType());
            Assert.Equal(Color.gray, paint.material.color);
            wall.transform.position = new Vector3(0.5f, 0, 0); // a new contact counts again
            Frames(1);
            // The second wall contact raises the total to 2 while the critical count stays at 1.
            Assert.Equal((2, 1), (control.GetTotalCollisionCount(), control.GetCriticalCollisionCount()));
            Assert.Equal(CollisionControl.collisionType.Uncritical, events[events.Count - 1]);
        }

        /// <summary>
        /// Each clip lasts the given length in seconds, so transitions end on a known schedule.
        /// </summary>
        static AudioClip Clip(string name, float length) { var c = new AudioClip { length = length }; c.name = name; return c; }

        [Fact]
        public void TruckSuctionSoundStepsThroughTransitionsAndPitSoundNeedsSuctionAndTube()
        {
            var truck = new GameObject("TruckSounds");
            truck.SetActive(false);
            var audio = truck.AddComponent<TruckAudioController>();
            var motor = truck.AddComponent<AudioSource>();
            var suction = new GameObject("Suction").AddComponent<AudioSource>();
            Set(audio, "motorAudio", motor);
            Set(audio, "suctionAudio", suction);
            // All twelve clips are 0.5 s long. The two-digit names are the transitions between
            // suction levels 0 to 3.
            foreach (var n in new[] { "motorStart", "motorStop", "motorLoop", "suction1", "suction2", "suction3", "suction01", "suction12", "suction23", "suction32", "suction21", "suction10" })
                Set(audio, n, Clip(n, 0.5f));
            truck.SetActive(true);
            Frames(1);

            // Motor level 1 first plays the start clip. After 30 frames it has given way to the
            // loop.
            audio.UpdateMotorSound(1);
            Assert.Equal("motorStart", motor.clip.name);
            Frames(30);
            Assert.Equal(("motorLoop", true), (motor.clip.name, motor.isPlaying));

            var played = new List<string>();
            // Raising the suction from 0 to 3 plays each step's transition in turn and then loops
            // level 3. The loop records each change of clip.
            audio.UpdateSuctionSound(3);
            for (int i = 0; i < 100; i++) { Frames(1); if (played.Count == 0 || played[^1] != suction.clip.name) played.Add(suction.clip.name); }
            Assert.Equal(new[] { "suction01", "suction12", "suction23", "suction3" }, played);
            Assert.True(suction.loop && suction.isPlaying);
            // Lowering the suction to 2 ends, within 40 frames, on the level 2 clip.
            audio.UpdateSuctionSound(2);
            Frames(40);
            Assert.Equal("suction2", suction.clip.name);

            // pit: loops only while the suction is on and the suction tube is inside its trigger
            var pit = GameObject.CreatePrimitive(PrimitiveType.Cube);
            pit.SetActive(false);
            pit.GetComponent<Collider>().isTrigger = true;
            var pitAudio = pit.AddComponent<PitAudioController>();
            var pitSource = pit.AddComponent<AudioSource>();
            Set(pitAudio, "pitAudio", pitSource);
            Set(pitAudio, "pitSound", Clip("pit", 1));
            pit.SetActive(true);
            var tube = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            tube.tag = "SuctionTube";
            // The tube starts 5 m away, outside the pit's trigger.
            tube.transform.position = new Vector3(5, 0, 0);
            Frames(1);
            // Turning the suction on with the tube outside keeps the pit silent.
            pitAudio.EnablePitSounds(true);
            Assert.False(pitSource.isPlaying);
            tube.transform.position = Vector3.zero;
            Frames(1);
            Assert.True(pitSource.isPlaying && pitSource.loop);
            // Turning the suction off stops the pit sound with no frame stepped.
            pitAudio.EnablePitSounds(false);
            Assert.False(pitSource.isPlaying);
        }

        /// <summary>The collision control and the task database of the hall, as the scene holds them.</summary>
        internal static void AddTaskDatabase()
        {
            var collisions = new GameObject("CollisionControl");
            collisions.SetActive(false);
            Offline(collisions.AddComponent<CollisionControl>());
            collisions.SetActive(true);
            var dbGO = new GameObject("TaskDatabase");
            dbGO.SetActive(false);
            Set(dbGO.AddComponent<TaskDatabaseManager>(), "taskSceneID", AppStartHost.HallId);
            dbGO.SetActive(true);
        }

        [Fact]
        public void TaskSessionLoadsTasksSpawnsTargetsCollectsThemInGroupOrderAndSavesTheRankedResult()
        {
            using var host = InHallScene();
            AddTaskDatabase();
            var (_, arm, _, _, _) = BuildArm();
            var tasks = TaskManager.instance;

            var taskPrefab = Prefab("TaskPrefab");
            Offline(taskPrefab.AddComponent<TaskDataObj>());
            var targetPrefab = Prefab("TargetPrefab");
            // The TaskTargetObj sits on a child sphere, so At finds each target by its parent's
            // local x.
            var targetBody = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            targetBody.transform.SetParent(targetPrefab.transform, false);
            Offline(targetBody.AddComponent<TaskTargetObj>());
            Set(tasks, "taskPrefab", taskPrefab);
            Set(tasks, "targetPrefab", targetPrefab);
            Set(tasks, "armController", arm);

            // a task stored in the scene's things, with an earlier slow result
            var stored = new TaskData { name = "Pit A" };
            stored.targets.Add(new TaskTargetData { pos = new Vector3(1, 0, 0), order = 0 });
            stored.targets.Add(new TaskTargetData { pos = new Vector3(2, 0, 0), order = 0 });
            stored.targets.Add(new TaskTargetData { pos = new Vector3(3, 0, 0), order = 1 });
            stored.results.Add(new TaskResult { userName = "slow", time = 600000 });
            TaskData added = null;
            TaskDatabaseManager.instance.AddTask(stored, (t, e) => added = t);
            // The task id is only known once the database callback has returned the added task.
            Assert.True(Within(() => added != null));

            tasks.ImportFromDatabase();
            Assert.True(Within(() => tasks.GetAvailableTasks().Count == 1));
            // Making the task active spawns one target per stored entry under the TaskManager.
            tasks.SetActiveTaskID(added.id);
            Frames(3);
            var targets = tasks.GetComponentsInChildren<TaskTargetObj>();
            Assert.Equal(3, targets.Length);
            TaskTargetObj At(float x) => System.Array.Find(targets, t => Mathf.Approximately(t.transform.parent.localPosition.x, x));
            // Only the group with the lowest order starts active.
            Assert.Equal(new[] { TaskTargetObj.State.ACTIVE, TaskTargetObj.State.ACTIVE, TaskTargetObj.State.INACTIVE },
                new[] { At(1).GetState(), At(2).GetState(), At(3).GetState() });

            var collected = new List<int>();
            tasks.targetsCollectedChanged.AddListener(collected.Add);
            tasks.TryTargetCollect(At(1).gameObject); // suction off: nothing is collected
            Assert.Empty(collected);
            arm.SetSuctionStrength(1);
            tasks.TryTargetCollect(At(3).gameObject); // the second group is not active yet
            tasks.TryTargetCollect(At(1).gameObject);
            tasks.TryTargetCollect(At(2).gameObject);
            // Collecting both group 0 targets activates group 1.
            Assert.Equal(TaskTargetObj.State.ACTIVE, At(3).GetState());
            tasks.TryTargetCollect(At(3).gameObject);
            // The listener receives the running count after each collection.
            Assert.Equal(new[] { 1, 2, 3 }, collected);

            TaskData saved = null;
            // Each poll asks the database again and steps 5 frames, until the saved task holds
            // both results.
            Assert.True(Within(() =>
            {
                TaskDatabaseManager.instance.GetTask(added.id, (t, e) => saved = t);
                Frames(5);
                return saved != null && saved.results.Count == 2;
            }));
            // The new result of the local user "tester" ranks ahead of the slow one.
            Assert.Equal(new[] { "tester", "slow" }, saved.results.ConvertAll(r => r.userName)); // ranked by score
            Assert.True(saved.results[0].time >= 0 && saved.results[0].time < 600000);
            // For time 600000 with 5 total and 3 critical collisions, the expected score is
            // 600017.
            Assert.Equal(600000 + 2 + 5 * 3, tasks.CalculateTaskScore(new TaskResult { time = 600000, totalCollisions = 5, criticalCollisions = 3 }));
        }
    }
}
