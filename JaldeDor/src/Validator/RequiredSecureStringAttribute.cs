using System.ComponentModel.DataAnnotations;
using System.Security;

namespace JaldeDor.Validator
{
    /// <summary>
    /// Requires a SecureString (a password) that is not empty.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class RequiredSecureStringAttribute : ValidationAttribute
    {
        public RequiredSecureStringAttribute() : base("Ein Passwort ist erforderlich.")
        {
        }

        public override bool IsValid(object? value) => value is SecureString secure && secure.Length > 0;
    }
}
