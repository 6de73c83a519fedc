/*
 * Plain data models for accounts, settings, games, UI preferences and saved workspace layouts.
 * Each Create factory gives a new item a fresh hyphenated GUID id. It sets CreatedAt and UpdatedAt
 * from a single UtcNow read, so the two match exactly. Settable properties and parameterless
 * constructors also let these types be filled property by property.
 */
using System.Collections.Generic;

namespace IdleHub.Models;

public sealed class AccountProfile
{
	public const string DefaultStartUrl = "https://game.example/jogar";

	public string Id
	{
		get; set;
	} = string.Empty;

	public string Name
	{
		get; set;
	} = string.Empty;

	public string StartUrl
	{
		get; set;
	} = string.Empty;

	public DateTimeOffset CreatedAt
	{
		get; set;
	} = DateTimeOffset.UtcNow;

	/// <summary>
	/// A new profile is built on every read, so each access yields a different id and timestamps.
	/// Its start URL is empty, so HasUsableUrl stays false until a URL is set.
	/// </summary>
	public static AccountProfile Default => Create("Conta principal", string.Empty);
	public AccountProfile()
	{
	}

	public AccountProfile(string id, string name, string startUrl, DateTimeOffset createdAt, string? lastUrl = null, string? gameId = null, DateTimeOffset? lastOpenedAt = null, string? groupId = null, DateTimeOffset? updatedAt = null)
	{
		Id = id;
		Name = name;
		StartUrl = startUrl;
		CreatedAt = createdAt;
		LastUrl = lastUrl;
		GameId = gameId;
		LastOpenedAt = lastOpenedAt;
		GroupId = groupId;
		// With no update time given, it equals the creation time, so a new profile reads as never
		// modified.
		UpdatedAt = updatedAt ?? createdAt;
	}

	public static bool IsHttpUrl(string? value)
	{
		// Trims first, then accepts only absolute http or https URIs; null, blank, relative or
		// other-scheme values such as ftp return false.
		return Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
	}

	/// <summary>
	/// Either URL being valid http(s) is enough; a broken LastUrl does not hide a good StartUrl.
	/// </summary>
	public bool HasUsableUrl => IsHttpUrl(LastUrl) || IsHttpUrl(StartUrl);
	public string? LastUrl
	{
		get; set;
	}
	public string? GameId
	{
		get; set;
	}
	public DateTimeOffset? LastOpenedAt
	{
		get; set;
	}
	public string? GroupId
	{
		get; set;
	}
	public DateTimeOffset UpdatedAt
	{
		get; set;
	}
	public static AccountProfile Create(string name, string startUrl)
	{
		var now = DateTimeOffset.UtcNow;
		return new AccountProfile(Guid.NewGuid().ToString("D"), name, startUrl, now, updatedAt: now);
	}
}

public sealed class AppSettings
{
	public AppTheme Theme
	{
		get; set;
	}
	public WorkspaceLayoutMode WorkspaceLayout { get; set; } = WorkspaceLayoutMode.Single;
	public Dictionary<int, string> SlotAccounts { get; set; } = new();

	public int? ActiveSlotNumber
	{
		get; set;
	}

	public bool MinimizeToTray { get; set; } = true;

	public bool StartWithWindows
	{
		get; set;
	}

	public bool CheckForUpdatesAutomatically { get; set; } = true;

	public CloseBehavior CloseBehavior
	{
		get; set;
	}

	public StartupBehavior StartupBehavior
	{
		get; set;
	}

	public string? StartupWorkspaceId
	{
		get; set;
	}
}

public sealed class GameDefinition
{
	public string Id { get; set; } = string.Empty;

	public string Name { get; set; } = string.Empty;

	public string StartUrl { get; set; } = string.Empty;

	public string Description { get; set; } = string.Empty;

	public bool IsFavorite
	{
		get; set;
	}

	public string? Category
	{
		get; set;
	}

	public string? IconText
	{
		get; set;
	}

	public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

	public DateTimeOffset UpdatedAt
	{
		get; set;
	}

	public static GameDefinition Create(string name, string startUrl, string description)
	{
		var cleanName = name.Trim();
		var now = DateTimeOffset.UtcNow;
		return new GameDefinition
		{
			Id = Guid.NewGuid().ToString("D"),
			Name = cleanName,
			StartUrl = new Uri(startUrl.Trim()).AbsoluteUri,
			Description = description.Trim(),
			IconText = cleanName.Length == 0 ? "?" : cleanName[..1].ToUpperInvariant(),
			CreatedAt = now,
			UpdatedAt = now
		};
	}
}

public sealed class UiPreferences {
	public int SchemaVersion { get; set; } = 1;
	public bool PrivacyNoticeDismissed { get; set; }
}

public sealed class WorkspacePreset {
	public string Id { get; set; } = string.Empty;

	public string Name { get; set; } = string.Empty;

	public WorkspaceLayoutMode LayoutMode { get; set; } = WorkspaceLayoutMode.Single;

	public Dictionary<int, string> SlotAccountIds { get; set; } = new();

	public int? ActiveSlotNumber { get; set; }

	public DateTimeOffset? LastOpenedAt { get; set; }

	public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

	public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
	public WorkspacePreset()
	{
	}

	public WorkspacePreset(string id, string name, WorkspaceLayoutMode layoutMode, Dictionary<int, string> slotAccountIds, DateTimeOffset createdAt, DateTimeOffset updatedAt, int? activeSlotNumber = null, DateTimeOffset? lastOpenedAt = null)
	{
		Id = id;
		Name = name;
		LayoutMode = layoutMode;
		// Stores the caller's dictionary instance itself, so later changes to that dictionary show
		// up in the preset.
		SlotAccountIds = slotAccountIds;
		CreatedAt = createdAt;
		UpdatedAt = updatedAt;
		ActiveSlotNumber = activeSlotNumber;
		LastOpenedAt = lastOpenedAt;
	}

	public static WorkspacePreset Create(string name, WorkspaceLayoutMode layoutMode, Dictionary<int, string> slotAccountIds, int? activeSlotNumber)
	{
		var now = DateTimeOffset.UtcNow;
		// LastOpenedAt is left null, marking the preset as never opened.
		return new WorkspacePreset(Guid.NewGuid().ToString("D"), name, layoutMode, slotAccountIds, now, now, activeSlotNumber);
	}
}
