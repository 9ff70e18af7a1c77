// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.SceneManagement,
// UnityEngine.Events) and for TextMeshPro (TMPro): the members that the game and the start use.
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine {
    public class Object {
        public string name;
        static readonly List<GameObject> destroyed = new();

        // Clones the prefab's hierarchy; references inside it are pointed at the clones.
        public static GameObject Instantiate(GameObject _original, Transform _parent) {
            // Start is never called on the copies in this stub. Unity calls Awake at once and
            // Start before the copy's first frame.
            var clones = new Dictionary<Object, Object>();
            GameObject root = Copy(_original, _parent, clones);
            foreach (Component c in clones.Values.OfType<Component>()) {
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType) {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                        if (f.GetValue(c) is Object o && clones.TryGetValue(o, out Object clone)) { f.SetValue(c, clone); }
                    }
                }
            }
            return root;
        }

        static GameObject Copy(GameObject _original, Transform _parent, Dictionary<Object, Object> _clones) {
            var copy = new GameObject(_original.name) { tag = _original.tag };
            copy.SetActive(_original.activeSelf);
            copy.transform.SetParent(_parent);
            _clones[_original.transform] = copy.transform;
            foreach (Component c in _original.components.Skip(1)) { // index 0 is the Transform
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
                _clones[c] = clone;
            }
            _clones[_original] = copy;
            foreach (Transform child in _original.transform.children) { Copy(child.gameObject, copy.transform, _clones); }
            return copy;
        }

        // Takes effect at the end of the frame, as in Unity.
        public static void Destroy(Object _obj) => destroyed.Add((GameObject)_obj);

        internal static void EndFrame() {
            foreach (GameObject g in destroyed) {
                g.transform.SetParent(null);
                Remove(g);
            }
            destroyed.Clear();
        }

        static void Remove(GameObject _obj) {
            _obj.machine.Objects.Remove(_obj);
            foreach (Transform child in _obj.transform.children) { Remove(child.gameObject); }
        }

        /// <summary>
        /// A Component argument throws InvalidCastException here, while Unity accepts a component
        /// and keeps its GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(Object _target) => ((GameObject)_target).keep = true;
    }

    public class GameObject : Object {
        public string tag;
        public bool activeSelf { get; private set; } = true;
        public readonly Transform transform;
        internal bool keep;
        internal readonly Machine machine = Machine.Current; // none for a prefab
        internal readonly List<Component> components = new();

        public GameObject(string _name) {
            name = _name;
            transform = AddComponent<Transform>();
            machine?.Objects.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool _value) => activeSelf = _value;
        public T AddComponent<T>() where T : Component, new() {
            var c = new T { gameObject = this };
            components.Add(c);
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        /// <summary>
        /// Any tag string is accepted and no match gives null, while Unity throws for a tag not
        /// defined in the project. An untagged object has a null tag here, where Unity uses
        /// "Untagged".
        /// </summary>
        public static GameObject FindGameObjectWithTag(string _tag) => Machine.Current.Objects.FirstOrDefault(g => g.tag == _tag && g.activeInHierarchy);
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component {
        public Transform parent { get; private set; }
        internal readonly List<Transform> children = new();
        public int childCount => children.Count;
        public Transform GetChild(int _index) => children[_index];
        public void SetParent(Transform _parent) {
            parent?.children.Remove(this);
            parent = _parent;
            _parent?.children.Add(this);
        }
    }

    public class TextAsset : Object {
        public TextAsset(string _text) { text = _text; }
        public string text { get; }
    }

    public record struct Color(float r, float g, float b, float a = 1);

    public static class Random {
        static readonly System.Random random = new();
        public static int Range(int _min, int _max) => random.Next(_min, _max);
    }

    public static class PlayerPrefs {
        static Dictionary<string, object> prefs => Machine.Current.prefs;
        public static string GetString(string _key) => prefs.GetValueOrDefault(_key) as string ?? "";
        public static void SetString(string _key, string _value) => prefs[_key] = _value;
        public static void SetInt(string _key, int _value) => prefs[_key] = _value;
        public static bool HasKey(string _key) => prefs.ContainsKey(_key);
    }

    public static class Application {
        /// <summary>
        /// Reads the Assembly-CSharp assembly's version to three parts, while Unity returns the
        /// version set in the Player Settings.
        /// </summary>
        public static string version => Assembly.Load("Assembly-CSharp").GetName().Version.ToString(3);
    }

    public static class Debug {
        public static void Log(object _message) => Console.Error.WriteLine(_message);
    }

    public static class Mathf {
        public static int Abs(int _value) => Math.Abs(_value);
    }

    public class SerializeField : Attribute { }
    public class HideInInspector : Attribute { }
    public class HeaderAttribute : Attribute {
        public HeaderAttribute(string _header) { }
    }
}

namespace UnityEngine.Events {
    public class UnityEvent<T> {
        event Action<T> listeners;
        public void AddListener(Action<T> _call) => listeners += _call;
        public void Invoke(T _arg) => listeners?.Invoke(_arg);
    }
}

namespace UnityEngine.SceneManagement {
    public static class SceneManager {
        // Drops the machine's scene objects but those kept with DontDestroyOnLoad, builds the scene and
        // calls Start() on its scripts, as the engine does.
        public static void LoadScene(string _sceneName) {
            Machine m = Machine.Current;
            m.Objects.RemoveAll(g => !g.keep);
            int first = m.Objects.Count;
            // The scene is built and started within this call, and only Start is called, not Awake
            // or OnEnable. Unity's LoadScene finishes loading on the next frame.
            Machine.Scenes[_sceneName]();
            foreach (Component c in m.Objects.Skip(first).SelectMany(g => g.components).ToList()) {
                c.GetType().GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            }
        }
    }
}

namespace UnityEngine.UI {
    public class Toggle : MonoBehaviour {
        bool value = true;
        public readonly UnityEvent<bool> onValueChanged = new();
        public bool isOn {
            get => value;
            set { if (this.value != value) { this.value = value; onValueChanged.Invoke(value); } }
        }
    }

    public class Image : MonoBehaviour {
        public Color color;
    }
}

namespace TMPro {
    public class TMP_Text : MonoBehaviour {
        public string text = "";
    }

    public class TMP_InputField : MonoBehaviour {
        string value = "";
        public readonly UnityEvent<string> onValueChanged = new();
        public string text {
            get => value;
            set { if (this.value != value) { this.value = value; onValueChanged.Invoke(value); } }
        }
    }
}
