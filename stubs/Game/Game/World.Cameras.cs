// Stand-in for the game's surveillance cameras (SceneRecorder: the nodes a camera covers, its frames and who is in them): plain data and the plain obvious behaviour the plug-in's code calls; no game rules.
using System;
using UnityEngine;

/// <summary>
/// A camera's recorder: the camera's interactable (which holds the frames, <see cref="Interactable.cap"/>)
/// and the nodes it covers. A frame records everyone standing on a covered node.
/// </summary>
public class SceneRecorder : Il2CppSystem.Object
{
    /// <summary>The camera.</summary>
    public Interactable interactable;
    /// <summary>The nodes in the camera's view, with their distance from it.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<NewNode, float> coveredNodes = new();

    /// <summary>
    /// Takes a frame now: where the camera is and looks, and the citizens (and the player)
    /// standing on a covered node. The frame joins the camera's frames.
    /// </summary>
    public SceneCapture ExecuteCapture()
    {
        if (interactable == null) return null;
        var capture = new SceneCapture
        {
            recorder = this,
            t = SessionData.Instance != null ? SessionData.Instance.gameTime : 0f,
            pos = interactable.wPos,
            rot = interactable.wEuler,
            location = interactable.node?.gameLocation,
        };
        var map = PathFinder.Instance?.nodeMap;
        var city = CityData.Instance;
        if (map != null && city != null)
        {
            var people = new System.Collections.Generic.List<Human>();
            foreach (var c in city.citizenDirectory) if (c != null) people.Add(c);
            if (Player.Instance != null) people.Add(Player.Instance);
            foreach (var h in people)
            {
                if (h.transform == null) continue;
                var at = h.transform.position;
                if (map.TryGetValue(city.RealPosToNode(at), out var node) && node != null && coveredNodes.ContainsKey(node))
                    capture.aCap.Add(new ActorCapture { id = h.humanID, pos = at });
            }
        }
        interactable.cap.Add(capture);
        return capture;
    }

    /// <summary>One frame: when, from where, of which location, who is in it; kept frames (k) are not thrown away.</summary>
    public class SceneCapture : Il2CppSystem.Object
    {
        private static int _nextId = 1;

        public SceneCapture() { id = _nextId++; }

        public int id;
        /// <summary>Game time of the frame.</summary>
        public float t;
        /// <summary>Kept (printed).</summary>
        public bool k;
        public Il2CppSystem.Collections.Generic.List<ActorCapture> aCap = new();
        public SceneRecorder recorder;
        /// <summary>The camera's position and rotation (euler angles), and the location it shows.</summary>
        public Vector3 pos;
        public Vector3 rot;
        public NewGameLocation location;

        public Vector3 GetCaptureWorldPosition() => pos;
        public Vector3 GetCaptureWorldRotation() => rot;
        public NewGameLocation GetCaptureGamelocation() => location;
    }

    /// <summary>Someone in a frame: their humanID and where they stood.</summary>
    public class ActorCapture : Il2CppSystem.Object
    {
        public int id;
        public Vector3 pos;
    }
}
