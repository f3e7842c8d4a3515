/*
 * Drives CloudServer directly and checks the RPCs it sends and the files it stores. xUnit builds a
 * new instance for each test, so each test gets its own temporary persistentDataPath, which
 * Dispose deletes. Standard output and error are redirected to the two writers, where the stub's
 * RPC lines and log lines land. Sent reads and empties the output buffer, so each assertion sees
 * only the RPCs since the previous call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class CloudServerTests : IDisposable
{
	// Made with openssl: AES-256-ECB, key SHA-256("<AES_KEY>"), of "secret1", "secret2" and "plain text".
	const string Secret1 = "4iJodtdsCQomeJiZf5iRVn==";
	const string Secret2 = "XJRbP2cL8MN/+UksoLSwwV==";
	const string PlainText = "e3l9Z1P1agfaEnOU3Gy5jg==";

	readonly StringWriter output = new StringWriter();
	readonly StringWriter log = new StringWriter();
	readonly NetworkPlayer player = new NetworkPlayer(1);
	readonly NetworkPlayer other = new NetworkPlayer(2);
	readonly CloudServer server;

	public CloudServerTests()
	{
		Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
		Console.SetOut(output);
		Console.SetError(log);
		GameObject gameObject = new GameObject();
		gameObject.AddComponent<NetworkView>();
		server = gameObject.AddComponent<CloudServer>();
	}

	public void Dispose()
	{
		Directory.Delete(Application.persistentDataPath, true);
	}

	string Data(string path)
	{
		return Path.Combine(Application.persistentDataPath, path);
	}

	string[] Sent()
	{
		// RemoveEmptyEntries drops the empty piece after the final newline, so when nothing was
		// sent the result is an empty array.
		string[] lines = output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
		output.GetStringBuilder().Clear();
		return lines;
	}

	[Fact]
	public void PlayerConnectsAndLeaves()
	{
		// OnPlayerConnected and OnPlayerDisconnected are non-public engine callbacks, so the test
		// reaches them through reflection.
		BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
		typeof(CloudServer).GetMethod("OnPlayerConnected", flags).Invoke(server, new object[] { player });
		server.RegisterNew(player, "bob", Secret1);
		typeof(CloudServer).GetMethod("OnPlayerDisconnected", flags).Invoke(server, new object[] { player });
		// The assertion below shows that this call answers nothing once player 1 has disconnected,
		// even though player 1 registered as bob.
		server.GetLobbyInventory(player, "bob");
		Assert.Equal(new[] { "RPC AutorizationRegisterSucess 1" }, Sent());
		string[] lines = log.ToString().Split(Environment.NewLine);
		// The ping is 0 because the stub's GetAveragePing always returns 0; the two lines checked
		// next come from the stub's RemoveRPCs and DestroyPlayerObjects.
		Assert.Equal("Ping player 1 : 0 ms", lines[0]);
		Assert.Equal("Player 1 is AWAY!", lines[1]);
		Assert.Equal(new[] { "Removed buffered RPCs of player 1", "Destroyed network objects of player 1" }, lines.Skip(2).Take(2));
	}

	[Fact]
	public void MapFilesAreSentOnePerFile()
	{
		server.GetNameOfAllMaps(player);
		// With no Maps folder present, the call creates the folder and sends nothing.
		Assert.True(Directory.Exists(Data("Maps")));
		Assert.Empty(Sent());

		Directory.CreateDirectory(Data("Maps/Forest"));
		Directory.CreateDirectory(Data("Maps/Desert"));
		File.WriteAllBytes(Data("Maps/Forest/terrain.dat"), new byte[] { 1, 2, 3 });
		File.WriteAllBytes(Data("Maps/Forest/items.dat"), new byte[] { 4 });
		File.WriteAllBytes(Data("Maps/Desert/terrain.dat"), new byte[] { 5, 6 });
		server.GetNameOfAllMaps(player);
		// One WriteMap per file, with the map folder, the file name and the Base64 of the bytes:
		// {5, 6} gives BQY=. Sorting removes any dependence on file enumeration order.
		Assert.Equal(new[] { "RPC WriteMap 1 Desert terrain.dat BQY=", "RPC WriteMap 1 Forest items.dat BA==", "RPC WriteMap 1 Forest terrain.dat AQID" }, Sent().OrderBy(line => line));
	}

	[Fact]
	public void ItemListsSurviveTheirByteForm()
	{
		List<ushort> list = new List<ushort> { 0, 7, 65535 };
		Assert.Equal(list, CloudServer.GetList(CloudServer.GetBytes(list)));
		// A null list is encoded as the four-byte int -1, and decoding that gives null again.
		Assert.Equal(BitConverter.GetBytes(-1), CloudServer.GetBytes(null));
		Assert.Null(CloudServer.GetList(CloudServer.GetBytes(null)));
	}

	[Fact]
	public void RegisterStoresNewLoginsOnly()
	{
		server.RegisterNew(player, "bob", Secret1);
		// Logins are stored per name as ClUser/<name>_L; registering the same name again fails,
		// even with another password.
		Assert.True(File.Exists(Data("ClUser/bob_L")));
		server.RegisterNew(player, "bob", Secret2);
		Assert.Equal(new[] { "RPC AutorizationRegisterSucess 1", "RPC AutorizationFaled 1 Username already used" }, Sent());

		// Empty, parent-directory and path-separator names get the generic failure message, and
		// the file check below shows that nothing was written for them.
		foreach(string login in new[] { "", "..", "a/b", "a\\b" })
		{
			server.RegisterNew(player, login, Secret1);
			Assert.Equal(new[] { "RPC AutorizationFaled 1 Wrong username or password" }, Sent());
		}
		Assert.Equal(new[] { Data("ClUser/bob_L") }, Directory.GetFiles(Data("ClUser")));
	}

	[Fact]
	public void LobbyProgressStartsWithDefaultsAndKeepsWhatIsSet()
	{
		server.RegisterNew(player, "bob", Secret1);
		Sent();
		server.GetLobbyInventory(player, "bob");
		Assert.True(File.Exists(Data("Users/bob")));
		// AAAAAA== is the Base64 of four zero bytes. The other defaults are 100, 100, 0, 40, 0 and
		// 0, and the last argument is empty, which leaves the trailing space.
		Assert.Equal(new[] { "RPC GetInventoryFromServer 1 AAAAAA== AAAAAA== 100 100 0 40 0 0 " }, Sent());

		byte[] items = CloudServer.GetBytes(new List<ushort> { 3, 7 });
		byte[] quantities = CloudServer.GetBytes(new List<ushort> { 1, 5 });
		server.SetLobbyInventory(player, "bob", items, quantities, 50.5f, 20, 1.5f, 2, 3, 42, "id9");
		server.GetLobbyInventory(player, "bob");
		Assert.Equal(new[] { "RPC GetInventoryFromServer 1 " + Convert.ToBase64String(items) + " " + Convert.ToBase64String(quantities) + " 50.5 20 1.5 2 3 42 id9" }, Sent());

		// Another player gets and sets bob's progress only once logged in as bob.
		server.SetLobbyInventory(other, "bob", quantities, items, 1, 1, 0, 0, 0, 99999, "x");
		// While player 2 is not logged in as bob, its set is dropped and this get answers nothing;
		// the final get shows bob's data as player 1 set it.
		server.GetLobbyInventory(other, "bob");
		server.AutorizeRegister(other, "bob", Secret2);
		server.GetLobbyInventory(other, "bob");
		server.AutorizeRegister(other, "bob", Secret1);
		server.GetLobbyInventory(other, "bob");
		Assert.Equal(new[] { "RPC AutorizationFaled 2 Wrong username or password", "RPC AutorizationRegisterSucess 2", "RPC GetInventoryFromServer 2 " + Convert.ToBase64String(items) + " " + Convert.ToBase64String(quantities) + " 50.5 20 1.5 2 3 42 id9" }, Sent());
	}

	[Fact]
	public void CloudItemsAnswerWhatWasSaved()
	{
		server.RegisterNew(player, "bob", Secret1);
		Sent();
		// With no saved items, the load answers nothing but creates Users/bob_I.
		server.LoadFromCloudItself(player, "bob", new byte[] { 1, 2 });
		Assert.Empty(Sent());
		Assert.True(File.Exists(Data("Users/bob_I")));

		server.SaveToCloudItself(player, "bob", new byte[] { 3, 4 });
		// Player 2 is not logged in as bob, so this save is ignored and player 2's load below
		// answers nothing.
		server.SaveToCloudItself(other, "bob", new byte[] { 9 });
		server.LoadFromCloudItself(other, "bob", new byte[] { 9 });
		// The answer is the saved {3, 4}, whose Base64 is AwQ=, not the bytes passed in.
		server.LoadFromCloudItself(player, "bob", new byte[] { 9 });
		Assert.Equal(new[] { "RPC LoadInventoryFromCloud 1 AwQ=" }, Sent());
	}

	[Fact]
	public void LoginTakesOnlyTheRegisteredPassword()
	{
		server.RegisterNew(player, "bob", Secret1);
		Sent();
		// A wrong password and an unregistered name get the same message.
		server.AutorizeRegister(player, "bob", Secret1);
		server.AutorizeRegister(player, "bob", Secret2);
		server.AutorizeRegister(player, "alice", Secret1);
		Assert.Equal(new[] { "RPC AutorizationRegisterSucess 1", "RPC AutorizationFaled 1 Wrong username or password", "RPC AutorizationFaled 1 Wrong username or password" }, Sent());
	}

	[Fact]
	public void PasswordChangeNeedsTheOldPassword()
	{
		server.RegisterNew(player, "bob", Secret1);
		// With a wrong old password the change fails, and Secret1 still logs in.
		server.ChangePassw(player, "bob", Secret2, Secret2);
		server.AutorizeRegister(player, "bob", Secret1);
		Assert.Equal(new[] { "RPC AutorizationRegisterSucess 1", "RPC ChangePasswordFail 1 Wrong username or old password", "RPC AutorizationRegisterSucess 1" }, Sent());

		server.ChangePassw(player, "bob", Secret1, Secret2);
		server.AutorizeRegister(player, "bob", Secret2);
		server.AutorizeRegister(player, "bob", Secret1);
		Assert.Equal(new[] { "RPC ChangePasswordSucess 1", "RPC AutorizationRegisterSucess 1", "RPC AutorizationFaled 1 Wrong username or password" }, Sent());
	}

	[Fact]
	public void DecryptReadsCiphertextMadeElsewhere()
	{
		Assert.Equal("plain text", AES.Decrypt(PlainText, "<AES_KEY>"));
	}
}
