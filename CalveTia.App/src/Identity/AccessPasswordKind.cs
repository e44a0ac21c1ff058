namespace CalveTia.App.Identity;

/// <summary>Which stored device password a candidate matched; None when neither did.</summary>
public enum AccessPasswordKind
{
    None,
    Rotating,
    Fixed
}
