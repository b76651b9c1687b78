// Stand-in for the engine (Unity), which is not in the repository: scene objects, components and the
// messages the engine sends them. Only what the launcher's scripts and its scene need.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		// Lets a script test a reference as a bool, as in "if(collider)".
		public static implicit operator bool(Object o)
		{
			return (object)o != null;
		}
	}

	public class GameObject : Object
	{
		internal static readonly List<GameObject> All = new List<GameObject>();
		internal readonly List<Component> Components = new List<Component>();
		public readonly string name;
		public bool activeSelf = true;

		public GameObject(string name)
		{
			this.name = name;
			All.Add(this);
			AddComponent<Transform>();
		}

		public Transform transform
		{
			get { return GetComponent<Transform>(); }
		}

		public static GameObject Find(string name)
		{
			return All.Find(go => go.activeSelf && go.name == name);
		}

		public T AddComponent<T>() where T : Component, new()
		{
			T component = new T();
			component.gameObject = this;
			Components.Add(component);
			return component;
		}

		public T GetComponent<T>() where T : Component
		{
			return (T)Components.Find(c => c is T);
		}

		public void SetActive(bool value)
		{
			activeSelf = value;
		}

		/// <summary>
		/// Calls the method of that name, private ones too, on each of the object's components. An
		/// exception thrown out of it is logged, and the caller goes on.
		/// </summary>
		public void SendMessage(string methodName, object value = null)
		{
			foreach (Component component in Components.ToArray())
			{
				MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (method == null)
				{
					continue;
				}
				try
				{
					method.Invoke(component, method.GetParameters().Length == 0 ? null : new object[] { value });
				}
				catch (TargetInvocationException ex)
				{
					Debug.LogException(ex.InnerException);
				}
			}
		}
	}

	public class Component : Object
	{
		public GameObject gameObject;

		public Transform transform
		{
			get { return gameObject.transform; }
		}

		public T GetComponent<T>() where T : Component
		{
			return gameObject.GetComponent<T>();
		}
	}

	public class Transform : Component
	{
		public Vector3 position;

		// Nothing here rotates, so a step along relativeTo's axes is a step along the world's.
		public void Translate(float x, float y, float z, Transform relativeTo)
		{
			position = new Vector3(position.x + x, position.y + y, position.z + z);
		}
	}

	public class BoxCollider : Component
	{
		public bool enabled = true;
	}

	public class MonoBehaviour : Component
	{
		public void StartCoroutine(IEnumerator routine)
		{
			PlayerLoop.StartCoroutine(routine);
		}
	}
}
