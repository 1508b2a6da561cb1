/*
 * Validation rule for element names: a string passes when the dictionary reports it as usable or
 * when it equals the current name, so an unchanged name is not flagged as taken.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Globalization;

namespace FennoVex.helper
{
    class IsValidNameValidator : ValidationRule
    {
        public ElementNameDictionary Dictionary { get; set; }
        public string CurrentName { get; set; }

        public IsValidNameValidator(ElementNameDictionary dic)
        {
            Dictionary = dic;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string newName = value as string;
            // A null dictionary or a non-string value fails with the generic message.
            if ((Dictionary != null) && (newName != null))
            {
                if (Dictionary.IsValidName(newName) || newName==CurrentName)
                    return ValidationResult.ValidResult;
                else
                    return new ValidationResult(false, "Name is already used.");

            }
            else
                return new ValidationResult(false, "That's not a valid name");
        }
    }
    class ElementNameList {
    }
}
