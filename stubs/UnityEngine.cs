// Stand-in for the parts of the Unity engine that src/CloudServer.cs calls: the engine can't run here.
// RPCs sent to players are written to standard output, the engine's log to standard error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine.UI
{
}

namespace UnityEngine
{
	public class RPCAttribute : Attribute
	{
	}

	public struct NetworkPlayer
	{
		int number;

		public NetworkPlayer(int number)
		{
			this.number = number;
		}

		public override string ToString()
		{
			return number.ToString(CultureInfo.InvariantCulture);
		}
	}

	public class GameObject
	{
		List<Component> components = new List<Component>();

		public T AddComponent<T>() where T : Component, new()
		{
			T component = new T();
			component.gameObject = this;
			components.Add(component);
			return component;
		}

		public T GetComponent<T>() where T : Component
		{
			return components.OfType<T>().FirstOrDefault();
		}
	}

	public class Component
	{
		public GameObject gameObject;

		public T GetComponent<T>() where T : Component
		{
			return gameObject.GetComponent<T>();
		}
	}

	public class MonoBehaviour : Component
	{
	}

	public class NetworkView : Component
	{
		public void RPC(string name, NetworkPlayer target, params object[] args)
		{
			IEnumerable<string> words = args.Select(arg => arg is byte[] ? Convert.ToBase64String((byte[]) arg) : Convert.ToString(arg, CultureInfo.InvariantCulture));
			Console.WriteLine(string.Join(" ", new[] { "RPC", name, target.ToString() }.Concat(words)));
		}
	}

	public static class Debug
	{
		public static void LogError(object message)
		{
			Console.Error.WriteLine(message);
		}
	}

	public static class Application
	{
		public static string persistentDataPath = Directory.GetCurrentDirectory();
	}

	public static class Network
	{
		public static int GetAveragePing(NetworkPlayer player)
		{
			// Always 0 here, unlike Unity, which returns the measured average ping to that player
			// in milliseconds.
			return 0;
		}

		/// <summary>
		/// Only logs, unlike Unity, which removes the player's buffered RPCs; DestroyPlayerObjects
		/// below likewise only logs instead of destroying anything.
		/// </summary>
		public static void RemoveRPCs(NetworkPlayer player)
		{
			Debug.LogError("Removed buffered RPCs of player " + player);
		}

		public static void DestroyPlayerObjects(NetworkPlayer player)
		{
			Debug.LogError("Destroyed network objects of player " + player);
		}
	}
}
