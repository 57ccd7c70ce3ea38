// Host-only side of the Unity stand-in: the frame loop (Step, Run), loading a scene, the exceptions
// that messages threw, and Reset for starting a fresh world. Input and IMGUI are in UnityHost.Input.cs.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class UnityHost
    {
        // 60 frames a second.
        public const float FrameTime = 1f / 60f;

        // Hooks for the other stand-in parts: at the start of a frame, before OnGUI, at the end of a frame
        // (before the destroys), and in Reset. (No initializers: another part may add to them while statics start.)
        internal static Action FrameStart, GuiStart, FrameEnd, OnReset;

        // Exceptions thrown by messages, coroutines and callbacks; each is also printed to standard error.
        public static List<Exception> Exceptions { get; } = new List<Exception>();

        internal static void LogException(Exception e)
        {
            Exceptions.Add(e);
            Console.Error.WriteLine(e);
        }

        // One frame: Start for new behaviours, FixedUpdate and the physics at a fixed step (as many as the time asks),
        // Update, coroutines, LateUpdate, OnGUI, then the objects destroyed in the frame go.
        public static void Step()
        {
            InitInput();
            Time.BeginFrame(FrameTime);
            FrameStart?.Invoke();
            CoreMessages.StartPending();
            while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-6)
            {
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.s_InFixedStep = true;
                try
                {
                    CoreMessages.SendAll("FixedUpdate");
                    Rigidbody.CoreStep(Time.fixedDeltaTime);
                }
                finally { Time.s_InFixedStep = false; }
            }
            CoreMessages.SendAll("Update");
            CoreCoroutines.StepAll();
            CoreMessages.SendAll("LateUpdate");
            GuiStart?.Invoke();
            CoreMessages.SendAll("OnGUI");
            FrameEnd?.Invoke();
            Object.ProcessPendingDestroys();
        }

        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++) Step();
        }

        // As many frames as the seconds take at 60 frames a second.
        public static void Run(float seconds) => Step((int)Math.Round(seconds / FrameTime));

        // Like SceneManager.LoadScene: destroys the active scene's objects (not DontDestroyOnLoad ones), then fires
        // sceneLoaded and activeSceneChanged.
        public static void LoadScene(string name) => SceneManager.LoadScene(name);

        // A fresh world: every object destroyed (DontDestroyOnLoad ones too, with OnDisable/OnDestroy), a new
        // "Untitled" scene without listeners, the clock still running, Random seeded with 0, no colliders, bodies, coroutines
        // or exceptions; then the other parts' resets.
        public static void Reset()
        {
            foreach (GameObject go in GameObject.s_All.ToArray())
                if (go.transform.m_Parent == null) Object.DestroyNow(go);
            GameObject.s_All.Clear();
            MonoBehaviour.s_All.Clear();
            CoreCoroutines.s_All.Clear();
            Object.s_PendingDestroy.Clear();
            Collider.s_All.Clear();
            Rigidbody.s_All.Clear();
            Joint.s_All.Clear();
            Physics.CoreReset();
            SceneManager.CoreReset();
            Time.CoreReset();
            Random.InitState(0);
            Exceptions.Clear();
            ResetInput();
            OnReset?.Invoke();
        }
    }
}
