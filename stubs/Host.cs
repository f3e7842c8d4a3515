// Stand-in for the engine: creates the server's object, calls Start and delivers each line of
// standard input, "<method> <player> <args...>", to CloudServer's method of that name.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

public static class Host
{
	public static void Main()
	{
		GameObject server = new GameObject();
		server.AddComponent<NetworkView>();
		CloudServer cloudServer = server.AddComponent<CloudServer>();
		BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		// Only Start is invoked, once, before any input, unlike Unity, which also calls Awake and
		// OnEnable first; other engine callbacks run only when an input line names them.
		typeof(CloudServer).GetMethod("Start", flags).Invoke(cloudServer, null);
		string line;
		while((line = Console.ReadLine()) != null)
		{
			string[] words = line.Split(' ');
			MethodInfo method = typeof(CloudServer).GetMethod(words[0], flags);
			object[] args = null;
			try
			{
				if(method != null && method.GetParameters().Length == words.Length - 1)
				{
					args = method.GetParameters().Select((parameter, i) => Parse(words[i + 1], parameter.ParameterType)).ToArray();
				}
			}
			catch(Exception)
			{
			}
			if(args == null)
			{
				Console.Error.WriteLine("No such method, or the words don't fit its parameters: " + line);
				continue;
			}
			try
			{
				method.Invoke(cloudServer, args);
			}
			catch(TargetInvocationException e)
			{
				Debug.LogError(e.InnerException);
			}
		}
	}

	static object Parse(string word, Type type)
	{
		if(type == typeof(NetworkPlayer))
		{
			return new NetworkPlayer(int.Parse(word, CultureInfo.InvariantCulture));
		}
		if(type == typeof(byte[]))
		{
			return Convert.FromBase64String(word);
		}
		return Convert.ChangeType(word, type, CultureInfo.InvariantCulture);
	}
}
