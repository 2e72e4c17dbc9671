/*
 * Validates an email string by trimming it and then checking, in order, emptiness, spaces, commas
 * and a regex. It returns false with a Spanish message for the first check that fails.
 */
using System.Text.RegularExpressions;

public static class EmailValidator
{
    /// <summary>
    /// Validación estricta: no espacios, no comas, formato RFC básico
    /// </summary>
    private static readonly Regex StrictRegex = new Regex(@"^[a-zA-Z0-9_.+-]+@[a-zA-Z0-9-]+\.[a-zA-Z0-9-.]+$",
    RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool IsValidStrict(string email, out string errorMessage)
    {
        // Trimming first means whitespace-only input becomes empty and gets the empty message.
        email = email.Trim();
        errorMessage = "";

        if (string.IsNullOrEmpty(email))
        {
            errorMessage = "El correo está vacío.";
            return false;
        }

        if (email.Contains(" "))
        {
            errorMessage = "El correo no puede contener espacios.";
            return false;
        }
        if (email.Contains(","))
        {
            errorMessage = "El correo no puede contener comas.";
            return false;
        }
        if (!StrictRegex.IsMatch(email))
        {
            errorMessage = "El formato del correo no es válido.";
            return false;
        }

        return true;
    }
}
