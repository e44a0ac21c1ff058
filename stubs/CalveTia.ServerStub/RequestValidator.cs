// Stand-in for the server's request validation: checks a body's DataAnnotations.
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace CalveTia.ServerStub;

public static class RequestValidator
{
    /// <summary>
    /// The contracts put their attributes on positional record parameters, which Validator's property scan
    /// never sees, so each constructor parameter is checked against its property. Empty when valid.
    /// </summary>
    public static List<string> Validate(object request)
    {
        var errors = new List<ValidationResult>();
        var type = request.GetType();
        foreach (var parameter in type.GetConstructors().SelectMany(c => c.GetParameters()))
        {
            var attributes = parameter.GetCustomAttributes<ValidationAttribute>().ToList();
            if (attributes.Count == 0 || type.GetProperty(parameter.Name!) is not { } property) continue;
            var context = new ValidationContext(request) { MemberName = property.Name, DisplayName = property.Name };
            Validator.TryValidateValue(property.GetValue(request), context, errors, attributes);
        }
        return errors.Select(e => e.ErrorMessage ?? "Invalid value.").ToList();
    }
}
