/*
 * Runs the server side of a Unity legacy-networking game service. Clients call the RPC methods to
 * register or log in, change a password, download map files and save or load character and item
 * data, and replies go back as RPCs to the NetworkPlayer passed as sender. Data is stored as
 * BinarySaver hashtables under Application.persistentDataPath, in ClUser/<login>_L, Users/<login>
 * and Users/<login>_I. LoggedIn is the shared state: AutorizeRegister and RegisterNew fill it,
 * OnPlayerDisconnected clears it, and the inventory RPCs do nothing until sender is mapped to the
 * given login. Item lists are stored and sent as byte arrays built by GetBytes and read back by
 * GetList.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System;

public class CloudServer : MonoBehaviour {
	// The login each player has registered or logged in as.
	Dictionary<NetworkPlayer, string> LoggedIn = new Dictionary<NetworkPlayer, string>();
	// Use this for initialization
	void Start () {

	
	}

	private void OnPlayerConnected(NetworkPlayer player)
	{
		Debug.LogError ("Ping player "+player+" : "+Network.GetAveragePing(player)+" ms");
	}
	private void OnPlayerDisconnected(NetworkPlayer player)
	{
		Debug.LogError ("Player "+player+" is AWAY!");
		// Dropping the login means a later connection given the same NetworkPlayer starts
		// unauthenticated and must log in again.
		LoggedIn.Remove(player);
		
		// RemoveRPCs clears the player's buffered RPCs, and DestroyPlayerObjects destroys the
		// objects they network-instantiated, so players who join later neither receive nor see
		// them.
		Network.RemoveRPCs(player);
		Network.DestroyPlayerObjects(player);
	}
	[RPC]
	public void GetNameOfAllMaps(NetworkPlayer sender)
	{
		Debug.LogError ("PlayerAsk all maps");
		// Creating the folder on first use lets a server with no maps answer with no WriteMap
		// calls instead of throwing DirectoryNotFoundException.
		if(!Directory.Exists(Application.persistentDataPath + "/Maps/"))
		{
			Directory.CreateDirectory(Application.persistentDataPath + "/Maps/");
		}
		
		// Only one level is walked: each subfolder of Maps is a map, and files lying directly in
		// Maps or in deeper folders are never sent.
		string[] Dirs = Directory.GetDirectories(Application.persistentDataPath + "/Maps/");
		
		foreach(var dir in Dirs)
		{
			var Files = Directory.GetFiles(dir);
			
			foreach(var file in Files)
			{
				byte[] info =  File.ReadAllBytes(file);			
				FileInfo fi = new FileInfo(file);
				// There is one WriteMap call per file, carrying the folder name, the file name and
				// the whole file content, so a map with three files arrives as three calls.
				GetComponent<NetworkView>().RPC("WriteMap", sender, fi.Directory.Name,fi.Name, info);
			}
		}
	}
	[RPC]
	public void ChangePassw(NetworkPlayer sender,string Login, string OldPassw, string NewPassw)
	{
		string passw =  string.Empty;
		// Every failure path sends the same message, so the client cannot tell an unknown login
		// from a wrong old password.
		if(!IsPlainFileName(Login))
		{
			GetComponent<NetworkView>().RPC("ChangePasswordFail", sender,"Wrong username or old password");
			return;
		}
		
		// A null result, or a stored object that is not a Hashtable, is treated as no such
		// account.
		Hashtable hashtableLoaded = BinarySaver.Load(Application.persistentDataPath + "/ClUser/" + Login+"_L") as Hashtable;
		if(hashtableLoaded == null)
		{
			
			
			GetComponent<NetworkView>().RPC("ChangePasswordFail", sender,"Wrong username or old password");
			return;
		}
		
		
		// If the record has no PW key, passw stays empty and only an empty OldPassw matches.
		if(hashtableLoaded.ContainsKey("PW"))
		{
			passw = (string) hashtableLoaded["PW"];
		}
		
		
		AES.Decrypt(OldPassw,"<AES_KEY>");
		AES.Decrypt(passw,"<AES_KEY>");
		
		if(passw != OldPassw)
		{
			GetComponent<NetworkView>().RPC("ChangePasswordFail", sender,"Wrong username or old password");
			return;
		}
		
		GetComponent<NetworkView>().RPC("ChangePasswordSucess", sender);
		
		
		// The record is rebuilt rather than edited, so afterwards it holds only the PW entry.
		Hashtable hashtableToSave = new Hashtable();
		
		hashtableToSave.Clear();
		hashtableToSave.Add("PW",NewPassw);
		
		BinarySaver.Save(hashtableToSave, Application.persistentDataPath + "/ClUser/" + Login+"_L");
		Debug.LogError("Change passw "+Login+" sucess");
	}
	
	[RPC]
	public void AutorizeRegister(NetworkPlayer sender,string Login, string Passw)
	{
		string mypassw =  string.Empty;
		// IsPlainFileName keeps the login a single file name, so the account path stays inside
		// ClUser.
		if(!IsPlainFileName(Login))
		{
			GetComponent<NetworkView>().RPC("AutorizationFaled", sender,"Wrong username or password");
			return;
		}
		
		Hashtable hashtableLoaded = BinarySaver.Load(Application.persistentDataPath + "/ClUser/" + Login+"_L") as Hashtable;
		if(hashtableLoaded == null)
		{
			
			
			GetComponent<NetworkView>().RPC("AutorizationFaled", sender,"Wrong username or password");
			return;
		}
		
		
		if(hashtableLoaded.ContainsKey("PW"))
		{
			mypassw = (string) hashtableLoaded["PW"];
		}
		
		
		AES.Decrypt(Passw,"<AES_KEY>");
		AES.Decrypt(mypassw,"<AES_KEY>");
		
		
		if(mypassw != Passw)
		{
			GetComponent<NetworkView>().RPC("AutorizationFaled", sender,"Wrong username or password");
			return;
		}
		
		
		
		// This entry is what lets the inventory RPCs accept calls for this login. Logging in again
		// from the same player replaces the earlier login.
		LoggedIn[sender] = Login;
		GetComponent<NetworkView>().RPC("AutorizationRegisterSucess", sender);
		Debug.LogError("Autorization "+Login+" sucess");
	}
	
	[RPC]
	public void RegisterNew(NetworkPlayer sender,string Login, string Passw)
	{
		if(!IsPlainFileName(Login))
		{
			GetComponent<NetworkView>().RPC("AutorizationFaled", sender,"Wrong username or password");
			return;
		}
		if(!Directory.Exists(Application.persistentDataPath + "/ClUser/"))
		{
			Directory.CreateDirectory(Application.persistentDataPath + "/ClUser/");
		}
		
		
		
		Hashtable hashtableLoaded = BinarySaver.Load(Application.persistentDataPath + "/ClUser/" + Login+"_L") as Hashtable;
		// Any existing record counts as taken, so registering an existing login fails without
		// touching the stored password.
		if(  hashtableLoaded != null)
		{
			
			GetComponent<NetworkView>().RPC("AutorizationFaled", sender,"Username already used");
			return;
		}
		
		
		
		
		
		Hashtable hashtableToSave = new Hashtable();
		
		hashtableToSave.Clear();
		hashtableToSave.Add("PW",Passw);
		
		BinarySaver.Save(hashtableToSave, Application.persistentDataPath + "/ClUser/" + Login+"_L");
		
		// A successful registration also logs the player in and sends the same success RPC as
		// AutorizeRegister.
		LoggedIn[sender] = Login;
		GetComponent<NetworkView>().RPC("AutorizationRegisterSucess", sender);
	}
	
	[RPC]
	public void GetLobbyInventory(NetworkPlayer sender,string Login)
	{
		// Calls from a sender not logged in as Login are dropped with no reply.
		if(!IsLoggedIn(sender, Login))
		{
			return;
		}
		
		
		List<ushort> NumItem = new List<ushort>();
		List<ushort> QuantityOfItems = new List<ushort>();
		float Life = 100;
		float Hungry = 100;
		int GoldCoins = 10;
		string ID = string.Empty;
		float PlayerPosX =0;
		float PlayerPosY =0;
		float PlayerPosZ =0;
		Debug.LogError("Get Inventory "+Login+" Gold:"+GoldCoins);

		// The defaults above are always replaced, because LoadGameOnServer assigns every out
		// parameter before it reads anything.
		LoadGameOnServer(Login, out NumItem,out QuantityOfItems,out Life ,out Hungry,out PlayerPosX,out PlayerPosY,out PlayerPosZ,out GoldCoins,out ID);
		
		GetComponent<NetworkView>().RPC("GetInventoryFromServer", sender,GetBytes(NumItem),GetBytes(QuantityOfItems),Life,Hungry,
		                                PlayerPosX,PlayerPosY,PlayerPosZ,GoldCoins,ID );
	}
	[RPC]
	public void SetLobbyInventory(NetworkPlayer sender,string Login,byte[] NumItem, byte[] QuantityOfItems, float Life, float Hungry, float PlayerPosX, float PlayerPosY, float PlayerPosZ, int GoldCoins, string ID)
	{
		if(!IsLoggedIn(sender, Login))
		{
			return;
		}
		Debug.LogError("Set Inventory "+GoldCoins);
		// GetList returns null when the client's array starts with a negative count, and the save
		// stores that null as the -1 header again. A client array shorter than four bytes makes
		// GetList throw, and nothing is saved.
		SaveGameOnServer(Login, GetList(NumItem),GetList(QuantityOfItems),Life ,Hungry,PlayerPosX,PlayerPosY,PlayerPosZ,GoldCoins,ID);
	}
	
	
	/// <summary>
	/// Overwrites Users/&lt;username&gt; with a complete record on every call, using the key names
	/// LoadGameOnServer reads. Returns false only when username is not a plain file name.
	/// </summary>
	public bool SaveGameOnServer(string username,List<ushort> NumItem, List<ushort> QuantityOfItems, float Life, float Hungry, float PlayerPosX, float PlayerPosY, float PlayerPosZ, int GoldCoins, string ID)
	{
		if(!IsPlainFileName(username))
		{
			return false;
		}
		
		if(!Directory.Exists(Application.persistentDataPath + "/Users/"))
		{
			Directory.CreateDirectory(Application.persistentDataPath + "/Users/");
		}
		
		
		

		
		
		Hashtable hashtableToSave = new Hashtable();
		
		hashtableToSave.Clear();
		hashtableToSave.Add("Life",Life);
		hashtableToSave.Add("Hungry",Hungry);
		hashtableToSave.Add("Gold",GoldCoins);
		hashtableToSave.Add("ID",ID);
		
		hashtableToSave.Add("PosX",PlayerPosX);
		hashtableToSave.Add("PosY",PlayerPosY);
		hashtableToSave.Add("PosZ",PlayerPosZ);
		hashtableToSave.Add("Bytes",GetBytes(NumItem));
		hashtableToSave.Add("Bytes2",GetBytes(QuantityOfItems));
		
		BinarySaver.Save(hashtableToSave, Application.persistentDataPath + "/Users/" + username);
		
		
		
		
		
		return true;
	}
	
	public bool LoadGameOnServer( string username, out List<ushort> NumItem, out List<ushort> QuantityOfItems, out float Life, out float Hungry, 
	                                 out float PlayerPosX, out float PlayerPosY, out float PlayerPosZ, out int GoldCoins, out string ID)
	{
		// Defaults come first, so a rejected name or a record with missing keys still yields Life
		// 100, Hungry 100, Gold 0, an empty ID and position (0, 40, 0).
		NumItem = new List<ushort>();
		QuantityOfItems = new List<ushort>();
		Life = 100;
		Hungry = 100;
		GoldCoins = 0;
		ID = string.Empty;
		PlayerPosX = 0;
		PlayerPosY = 40;
		PlayerPosZ = 0;
		if(!IsPlainFileName(username))
		{
			return false;
		}
		
		Hashtable hashtableLoaded = BinarySaver.Load(Application.persistentDataPath + "/Users/" + username) as Hashtable;

		if(hashtableLoaded == null)
		{
			// A missing record is written at once from the defaults, so the first inventory
			// request for a new login creates its Users file.
			SaveGameOnServer(username,NumItem,QuantityOfItems,Life,Hungry,PlayerPosX,PlayerPosY,PlayerPosZ,GoldCoins,ID);
			return true;
		}
		
		if(hashtableLoaded.ContainsKey("Life"))
		{
			// These unboxing casts need the stored type to match exactly; a value saved as another
			// type throws InvalidCastException.
			Life = (float) hashtableLoaded["Life"];
		}
		if(hashtableLoaded.ContainsKey("Hungry"))
		{
			Hungry =  (float) hashtableLoaded["Hungry"];
		}
		if(hashtableLoaded.ContainsKey("Gold"))
		{
			GoldCoins =  (int) hashtableLoaded["Gold"];
		}
		if(hashtableLoaded.ContainsKey("ID"))
		{
			ID =  (string) hashtableLoaded["ID"];
		}
		
		if(hashtableLoaded.ContainsKey("PosX"))
		{
			PlayerPosX =  (float) hashtableLoaded["PosX"];
		}
		if(hashtableLoaded.ContainsKey("PosY"))
		{
			PlayerPosY =  (float) hashtableLoaded["PosY"];
		}
		if(hashtableLoaded.ContainsKey("PosZ"))
		{
			PlayerPosZ =  (float) hashtableLoaded["PosZ"];
		}
		if(hashtableLoaded.ContainsKey("Bytes"))
		{
			NumItem =  GetList((byte[]) hashtableLoaded["Bytes"]);
		}
		if(hashtableLoaded.ContainsKey("Bytes2"))
		{
			QuantityOfItems =  GetList((byte[]) hashtableLoaded["Bytes2"]);
		}
		
		
		
		return true;
	}
	[RPC]
	public void SaveToCloudItself(NetworkPlayer sender,string username, byte[] AllItems)
	{
		// The item blob lives in its own Users/<username>_I file, separate from SaveGameOnServer's
		// record, although it reuses the Bytes2 key name.
		if(!IsPlainFileName(username) || !IsLoggedIn(sender, username))
		{
			return;
		}
		Debug.LogError("Save info "+username+" to DISK");
		Hashtable hashtableToSave = new Hashtable();
		
		hashtableToSave.Clear();
		hashtableToSave.Add("Bytes2",AllItems);
		BinarySaver.Save(hashtableToSave, Application.persistentDataPath + "/Users/" + username+"_I");
		
	}
	[RPC]
	public void LoadFromCloudItself(NetworkPlayer sender,string username, byte[] AllItems)
	{
		if(!IsPlainFileName(username) || !IsLoggedIn(sender, username))
		{
			return;
		}
		Hashtable hashtableLoaded = BinarySaver.Load(Application.persistentDataPath + "/Users/" + username+"_I") as Hashtable;
		
		// With no stored blob, the client's AllItems becomes the initial one and nothing is sent
		// back. Once a blob exists, AllItems is ignored and the stored bytes are returned.
		if(hashtableLoaded == null)
		{

			Hashtable hashtableToSave = new Hashtable();
			
			hashtableToSave.Clear();
			hashtableToSave.Add("Bytes2",AllItems);
			BinarySaver.Save(hashtableToSave, Application.persistentDataPath + "/Users/" + username+"_I");
			Debug.LogError("No user "+username+".Create inventory");
			return ;
		}
		
		// A record without Bytes2 produces no reply.
		if(hashtableLoaded.ContainsKey("Bytes2"))
		{
			byte[] items = (byte[]) hashtableLoaded["Bytes2"];
			Debug.LogError("User "+username + " loaded inventory");
			GetComponent<NetworkView>().RPC("LoadInventoryFromCloud",sender ,items);
		}
		
	}
	
	private bool IsLoggedIn(NetworkPlayer sender, string Login)
	{
		string name;
		// An unknown sender fails at TryGetValue, and a known sender passes only if its recorded
		// login equals Login exactly.
		return LoggedIn.TryGetValue(sender, out name) && name == Login;
	}
	
	private static bool IsPlainFileName(string name)
	{
		// Empty, "." and ".." are rejected because they would name the folder itself or its parent
		// rather than a file.
		if(string.IsNullOrEmpty(name) || name == "." || name == "..")
		{
			return false;
		}
		// Slashes are checked separately because GetInvalidFileNameChars varies by platform and
		// does not include backslash everywhere. A login such as a/b is refused.
		return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name.IndexOf('/') < 0 && name.IndexOf('\\') < 0;
	}
	
	/// <summary>
	/// The format is a little-endian Int32 count, then each ushort as two little-endian bytes. For
	/// example, [5, 300] gives 02 00 00 00 05 00 2C 01, and null gives only the count -1 (FF FF FF
	/// FF).
	/// </summary>
	public static byte[] GetBytes(List<ushort> list)
	{
		
		MemoryStream ms = new MemoryStream();
		BinaryWriter bw = new BinaryWriter(ms);
		if(list == null)
		{
			bw.Write(-1);
		}
		else
		{
			bw.Write(list.Count);
			foreach(var value in list)
			{
				bw.Write(value);
			}
		}
		// Flush moves the writer's buffered bytes into ms before ToArray copies them out.
		bw.Flush();
		return ms.ToArray();
	}
	/// <summary>
	/// Reverses GetBytes: a negative count returns null, and reading stops once fewer than two
	/// bytes remain. So a count of 3 with only four data bytes yields two values.
	/// </summary>
	public static List<ushort> GetList(byte[] bytes)
	{
		
		MemoryStream ms = new MemoryStream(bytes);
		BinaryReader br = new BinaryReader(ms);
		// An array shorter than four bytes makes ReadInt32 throw EndOfStreamException.
		int count = br.ReadInt32();
		if(count < 0)
		{
			return null;
		}
		List<ushort> list = new List<ushort>();
		// The remaining-length check keeps a count larger than the data from throwing partway
		// through.
		for(int i = 0; i < count && ms.Length - ms.Position >= 2; i++)
		{
			list.Add(br.ReadUInt16());
		}
		return list;
	}
}
