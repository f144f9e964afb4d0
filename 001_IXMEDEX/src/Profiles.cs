using System.Text.Json.Serialization;

namespace IXMEDEX;

/// <summary>One profile: a person or a work identity (step 129.4).</summary>
public sealed class Profile
{
    /// <summary>The name shown: the profile's name, or the translated "personal" when it has none.</summary>
    [JsonIgnore]
    public string Display => Name is { Length: > 0 } ? Name : L.T("Pessoal");

    /// <summary>
    /// Id is kept separate from Name, so renaming a profile does not change its Id.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>Name given by the user. Empty = generic.</summary>
    public string Name { get; set; } = "";
    /// <summary>Colour of the profile.</summary>
    public string Color { get; set; } = "#3B82C4";
    /// <summary>The avatar: an emoji, or ProfileAvatars.Photo for the photo.</summary>
    public string Avatar { get; set; } = "";
}

/// <summary>
/// Result of the profile dialog's OK (step 136): name, colour, avatar and, optionally, the
/// bytes of a new photo.
/// </summary>
public sealed record ProfileEdit(string? Name, string Color, string Avatar, byte[]? Photo = null);

public sealed class ProfileList
{
    public List<Profile> Profiles { get; set; } = [];
    /// <summary>The last profile used.</summary>
    public string Last { get; set; } = "principal";
    /// <summary>
    /// Ids of profiles still waiting to be deleted; kept in the list so they survive a restart.
    /// </summary>
    public List<string> PendingDelete { get; set; } = [];

    /// <summary>UI language.</summary>
    public string? Language { get; set; }
    /// <summary>
    /// Saved alongside Language; set and read outside this class.
    /// </summary>
    public bool LanguageMoved { get; set; }
}
