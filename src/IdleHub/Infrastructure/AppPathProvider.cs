/*
 * Works out the app's folder layout, creates the folders, and hands out fixed file paths inside
 * them. Profiles always share one folder under the root. The data folder is per user when a user
 * id is given. Every file path property is rebuilt from these folders each time it is read.
 */
using System.IO;

namespace IdleHub.Infrastructure;

public sealed class AppPathProvider
{
	public AppPathProvider(string? rootPath = null, Guid? userId = null)
	{
		RootPath = rootPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IdleHub");
		ProfilesPath = Path.Combine(RootPath, "Profiles");
		// With a user id, data goes to Root/Users/<id in hyphenated "D" form>/Data, so each user
		// gets separate account, game, session and sync files; without one, everything shares
		// Root/Data.
		DataPath = userId is { } id
			? Path.Combine(RootPath, "Users", id.ToString("D"), "Data")
			: Path.Combine(RootPath, "Data");
		Directory.CreateDirectory(RootPath);
		Directory.CreateDirectory(ProfilesPath);
		Directory.CreateDirectory(DataPath);
	}

	public string RootPath { get; }

	public string ProfilesPath { get; }

	public string DataPath { get; }

	public string AccountsFilePath => Path.Combine(DataPath, "accounts.json");

	public string GamesFilePath => Path.Combine(DataPath, "games.json");

	public string WorkspacesFilePath => Path.Combine(DataPath, "workspaces.json");

	public string AccountGroupsFilePath => Path.Combine(DataPath, "accountGroups.json");

	public string AuthSessionFilePath => Path.Combine(DataPath, "auth.session");

	public string SyncStateFilePath => Path.Combine(DataPath, "sync.state.json");

	public string OutboxFilePath => Path.Combine(DataPath, "sync.outbox.json");

	public string UiPreferencesFilePath => Path.Combine(DataPath, "ui.preferences.json");

	/// <summary>
	/// This file sits under RootPath, not DataPath, so every user id shares it.
	/// </summary>
	public string DevSettingsFilePath => Path.Combine(RootPath, "devsettings.local.json");
	public string GetProfilePath(string profileId, bool create = true)
	{
		var profilePath = Path.Combine(ProfilesPath, profileId);
		if (create)
			Directory.CreateDirectory(profilePath);
		return profilePath;
	}

	public string GetWebViewUserDataFolder(string profileId)
	{
		var folder = Path.Combine(GetProfilePath(profileId), "WebView2UserData");
		Directory.CreateDirectory(folder);
		return folder;
	}
}
