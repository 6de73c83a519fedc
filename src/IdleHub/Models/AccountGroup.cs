/*
 * Holds one named account group with a sort position and created and updated UTC timestamps.
 * Create gives it a new hyphenated GUID id and stamps both times with the same instant, while the
 * parameterless constructor leaves UpdatedAt at its default.
 */
namespace IdleHub.Models;

public sealed class AccountGroup
{
	public string Id
	{
		get; set;
	} = string.Empty;

	public string Name
	{
		get; set;
	} = string.Empty;

	public int SortOrder
	{
		get; set;
	}

	public DateTimeOffset CreatedAt
	{
		get; set;
	} = DateTimeOffset.UtcNow;

	public DateTimeOffset UpdatedAt
	{
		get; set;
	}

	public AccountGroup()
	{
	}

	public AccountGroup(string id, string name, DateTimeOffset createdAt, DateTimeOffset updatedAt, int sortOrder)
	{
		Id = id;
		Name = name;
		CreatedAt = createdAt;
		UpdatedAt = updatedAt;
		SortOrder = sortOrder;
	}

	public static AccountGroup Create(string name, int sortOrder)
	{
		var now = DateTimeOffset.UtcNow;
		return new AccountGroup(Guid.NewGuid().ToString("D"), name, now, now, sortOrder);
	}
}
