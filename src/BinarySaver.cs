/*
 * Writes any serializable object graph to a file with BinaryFormatter, creating missing folders
 * first, and reads it back; Load gives null when the file is absent.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

public static class BinarySaver
{
	public static void Save(object obj, string path)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		using(FileStream stream = File.Create(path))
		{
			new BinaryFormatter().Serialize(stream, obj);
		}
	}

	public static object Load(string path)
	{
		if(!File.Exists(path))
		{
			return null;
		}
		using(FileStream stream = File.OpenRead(path))
		{
			return new BinaryFormatter().Deserialize(stream);
		}
	}
}
