using System;
using UnityEngine;

namespace SocketIO
{
    public class JSONObject
    {
        private readonly string json;
        public JSONObject(string json) { this.json = json; }
        public override string ToString() { return json; }
    }

    public class SocketIOEvent
    {
        public string name { get; set; }
        public JSONObject data { get; set; }
    }

    public class SocketIOComponent : MonoBehaviour
    {
        public static SocketIOComponent instance;
        public string url;
        public bool IsConnected { get; private set; }
        public bool IsInitialized { get; private set; }
        public void On(string ev, Action<SocketIOEvent> callback) { }
        public void Off(string ev, Action<SocketIOEvent> callback) { }
        public void Emit(string ev, JSONObject data) { }
    }
}
