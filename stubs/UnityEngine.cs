// Stand-in for the Unity engine (UnityEngine), which cannot be had here: objects, components,
// positions and coroutines, with only the members that the plugin and the stand-in game use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		public string name { get; set; }
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject, new()
		{
			return new T();
		}
	}

	public record struct Vector3(float x, float y, float z);

	public class Transform
	{
		public Vector3 position { get; set; }
	}

	public class GameObject : Object
	{
		private readonly List<Component> components = new List<Component>();
		public Transform transform { get; } = new Transform();

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		// As the engine does, the new component's Awake runs at once.
		public Component AddComponent(Type type)
		{
			Component component = (Component)Activator.CreateInstance(type);
			component.gameObject = this;
			components.Add(component);
			type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
			return component;
		}

		public IEnumerable<T> GetComponents<T>()
		{
			return components.OfType<T>();
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;

		public bool TryGetComponent<T>(out T component)
		{
			component = gameObject.GetComponents<T>().FirstOrDefault();
			return component != null;
		}

		public T GetComponentInChildren<T>()
		{
			return gameObject.GetComponents<T>().FirstOrDefault();
		}
	}

	public class MonoBehaviour : Component
	{
		private static readonly List<Stack<IEnumerator>> running = new List<Stack<IEnumerator>>();

		// The routine runs at once up to its first yield; the rest runs on later frames.
		public void StartCoroutine(IEnumerator routine)
		{
			if(routine == null)
			{
				return;
			}
			Stack<IEnumerator> stack = new Stack<IEnumerator>();
			stack.Push(routine);
			if(Step(stack))
			{
				running.Add(stack);
			}
		}

		// Runs one frame of a routine: a yielded IEnumerator runs nested, anything else waits a frame.
		private static bool Step(Stack<IEnumerator> stack)
		{
			while(stack.Count > 0)
			{
				if(!stack.Peek().MoveNext())
				{
					stack.Pop();
				}
				else if(stack.Peek().Current is IEnumerator nested)
				{
					stack.Push(nested);
				}
				else
				{
					return true;
				}
			}
			return false;
		}

		// The host's frame loop: runs frames until no routine is left.
		public static void RunFrames()
		{
			while(running.Count > 0)
			{
				foreach(Stack<IEnumerator> stack in running.ToArray())
				{
					if(!Step(stack))
					{
						running.Remove(stack);
					}
				}
			}
		}
	}
}
