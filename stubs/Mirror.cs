// Stand-in for Mirror (a small working replacement). Harmony prefixes turn calls of [Command],
// [ClientRpc] and [TargetRpc] methods into messages between the machines in this process; Network.Pump
// delivers them in the order sent, each running the method's body on the receiver's object.
using System.Reflection;
using System.Text.Json;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror {
    public class CommandAttribute : Attribute {
        /// <summary>
        /// Nothing reads this in this stub, so a command runs on the server whoever sends it.
        /// Mirror, while this is true, rejects a command from a client without authority over the
        /// object.
        /// </summary>
        public bool requiresAuthority = true;
    }
    public class ClientRpcAttribute : Attribute { }
    public class TargetRpcAttribute : Attribute { }

    public class NetworkConnection {
        internal Machine machine;
    }
    public class NetworkConnectionToClient : NetworkConnection { }

    public static class NetworkServer {
        public static bool active => Machine.Current.serverActive;
    }

    public class NetworkBehaviour : MonoBehaviour {
        static readonly Harmony harmony = new("stubs.mirror");
        static readonly HashSet<Type> patched = new();

        public bool isServer => gameObject.machine.serverActive;

        protected NetworkBehaviour() {
            if (!patched.Add(GetType())) { return; }
            var send = new HarmonyMethod(typeof(Network).GetMethod("Send", BindingFlags.Static | BindingFlags.NonPublic));
            foreach (MethodInfo m in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                if (m.GetCustomAttributes().Any(a => a is CommandAttribute or ClientRpcAttribute or TargetRpcAttribute)) { harmony.Patch(m, send); }
            }
        }
    }

    public static class Network {
        internal static readonly Queue<(Machine to, MethodBase method, object[] args)> queue = new();
        static readonly JsonSerializerOptions json = new() { IncludeFields = true };
        static bool delivering; // lets the next call run its body: the one the pump delivers

        static bool Send(object __instance, MethodBase __originalMethod, object[] __args) {
            if (delivering) {
                delivering = false;
                return true;
            }
            Machine m = ((Component)__instance).gameObject.machine;
            ParameterInfo[] ps = __originalMethod.GetParameters();
            List<Machine> to;
            if (__originalMethod.IsDefined(typeof(CommandAttribute))) {
                to = [m.server ?? m];
                int sender = Array.FindIndex(ps, p => p.ParameterType == typeof(NetworkConnectionToClient));
                if (sender >= 0) { __args[sender] = m.connection; }
            } else if (__originalMethod.IsDefined(typeof(ClientRpcAttribute))) {
                to = [m, .. m.connections.Select(c => c.machine)];
            } else {
                to = [((NetworkConnection)__args[0])?.machine ?? m];
            }
            foreach (Machine t in to) {
                queue.Enqueue((t, __originalMethod, __args.Select((a, i) => a is null or NetworkConnection ? a
                    : JsonSerializer.Deserialize(JsonSerializer.Serialize(a, ps[i].ParameterType, json), ps[i].ParameterType, json)).ToArray()));
            }
            return false;
        }

        // Delivers every message, those sent meanwhile included; the receiving object is looked up on
        // arrival, in the receiver's current scene.
        public static void Pump() {
            while (queue.TryDequeue(out var message)) {
                message.to.Run(() => {
                    Component target = message.to.Find(message.method.DeclaringType);
                    delivering = true;
                    try { message.method.Invoke(target, message.args); }
                    catch (TargetInvocationException e) { Debug.Log(e.InnerException); }
                    finally { delivering = false; }
                });
            }
            UnityEngine.Object.EndFrame();
        }
    }

    public class NetworkManager : MonoBehaviour {
        public static NetworkManager singleton => Machine.Current.Find<NetworkManager>();
        public int maxConnections = 100;
        public string networkAddress = "localhost";
        public string onlineScene;

        public void StartHost() {
            Machine.Current.serverActive = true;
            SceneManager.LoadScene(onlineScene);
        }

        // Connects to the hosting machine whose Steam ID text is networkAddress.
        public void StartClient() {
            Machine m = Machine.Current;
            m.server = Machine.All.First(s => s.SteamID.ToString() == networkAddress);
            m.connection = new NetworkConnectionToClient { machine = m };
            m.server.connections.Add(m.connection);
            SceneManager.LoadScene(onlineScene);
        }

        /// <summary>
        /// Each client's scene is rebuilt inside this call. Mirror loads the new scene
        /// asynchronously, and clients switch only when its scene message reaches them.
        /// </summary>
        public void ServerChangeScene(string _newSceneName) {
            SceneManager.LoadScene(_newSceneName);
            foreach (NetworkConnectionToClient c in Machine.Current.connections) { c.machine.Run(() => SceneManager.LoadScene(_newSceneName)); }
        }
    }
}
