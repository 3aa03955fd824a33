using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace RalraVik.Host
{
    /// <summary>
    /// Plays as a player would: points at named objects, taps and holds them, types and presses keys,
    /// and lets frames run. The console start and the tests both drive the game through it.
    /// </summary>
    public sealed class Driver
    {
        /// <summary>Length of one frame in seconds.</summary>
        public float Frame { get; set; } = 1f / 30f;

        /// <summary>When true, frames are paced to the wall clock, as the console start runs them.</summary>
        public bool RealTime { get; set; }

        /// <summary>Runs frames for the given seconds.</summary>
        public void Wait(float seconds)
        {
            double until = UnityPlayer.Clock + seconds - 1e-4;
            do Step(); while (UnityPlayer.Clock < until);
        }

        /// <summary>Runs frames until the condition holds; false when the time ran out first.</summary>
        public bool WaitUntil(Func<bool> condition, float timeoutSeconds)
        {
            double until = UnityPlayer.Clock + timeoutSeconds;
            while (UnityPlayer.Clock < until)
            {
                if (condition()) return true;
                Step();
            }
            return condition();
        }

        private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        private double lastStep;

        /// <summary>Runs one frame; in real time it waits out the frame and passes the time that really went by.</summary>
        public void Step()
        {
            if (!RealTime)
            {
                UnityPlayer.Step(Frame);
                return;
            }
            double wait = lastStep + Frame - clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            double now = clock.Elapsed.TotalSeconds;
            UnityPlayer.Step((float)Math.Min(now - lastStep, 0.25));
            lastStep = now;
        }

        private void Flush()
        {
            while (Input.HasPending) Step();
            Step();
        }

        /// <summary>An active object by name, or the first one of that name anywhere (inactive too).</summary>
        public static GameObject Find(string name)
        {
            GameObject go = GameObject.Find(name);
            if (go != null) return go;
            return Resources.FindObjectsOfTypeAll<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == name);
        }

        /// <summary>Where a player would touch the object: its UI rect, else its collider, else its position.</summary>
        public static Vector2 ScreenPoint(GameObject go)
        {
            Graphic graphic = go.GetComponent<Graphic>();
            if (graphic != null)
            {
                var corners = new Vector3[4];
                graphic.rectTransform.GetWorldCorners(corners);
                Vector3 center = (corners[0] + corners[2]) * 0.5f;
                Canvas canvas = graphic.GetComponentInParent<Canvas>();
                return canvas != null && canvas.renderMode == RenderMode.WorldSpace && Camera.main != null ? (Vector2)Camera.main.WorldToScreenPoint(center) : (Vector2)center;
            }
            Vector3 world = go.GetComponent<Collider>()?.bounds.center ?? go.GetComponent<Collider2D>()?.bounds.center ?? go.transform.position;
            return Camera.main != null ? (Vector2)Camera.main.WorldToScreenPoint(world) : (Vector2)world;
        }

        /// <summary>Moves the pointer over the object.</summary>
        public void Point(string name)
        {
            Input.MovePointer(ScreenPoint(Require(name)));
            Flush();
        }

        /// <summary>Moves the pointer off everything.</summary>
        public void Leave()
        {
            Input.MovePointer(new Vector2(-10000, -10000));
            Flush();
        }

        public void Tap(string name) { Hold(name, 0f); }

        /// <summary>Presses on the object, keeps it pressed for the seconds given, and releases.</summary>
        public void Hold(string name, float seconds)
        {
            Input.MovePointer(ScreenPoint(Require(name)));
            Input.PressPointer();
            Flush();
            if (seconds > 0) Wait(seconds);
            Input.ReleasePointer();
            Flush();
        }

        /// <summary>Taps the input field to focus it, then types the text into it.</summary>
        public void Type(string name, string text)
        {
            Tap(name);
            Input.TypeText(text);
            Flush();
        }

        public void Key(KeyCode key)
        {
            Input.PressKey(key);
            Flush();
        }

        /// <summary>Every text object's name and text: UI, TextMesh Pro and 3D text.</summary>
        public static IEnumerable<KeyValuePair<string, string>> Texts()
        {
            foreach (GameObject go in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                string text = go.GetComponent<TMP_Text>()?.text ?? go.GetComponent<Text>()?.text ?? go.GetComponent<TextMesh>()?.text;
                if (text != null) yield return new KeyValuePair<string, string>(go.name, text);
            }
        }

        /// <summary>The text shown by the named object, or null.</summary>
        public static string TextOf(string name)
        {
            GameObject go = Find(name);
            return go == null ? null : go.GetComponent<TMP_Text>()?.text ?? go.GetComponent<Text>()?.text ?? go.GetComponent<TextMesh>()?.text ?? go.GetComponent<InputField>()?.text;
        }

        private static GameObject Require(string name)
        {
            GameObject go = Find(name);
            if (go == null) throw new ArgumentException("No object named '" + name + "' in the scene.");
            return go;
        }
    }
}
