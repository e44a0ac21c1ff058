namespace CalveTia.Contracts;

/// <summary>Which kind of licence an account holds; None is an unpaid account.</summary>
public enum LicenseKindDto
{
    None,
    Trial,
    Paid
}
