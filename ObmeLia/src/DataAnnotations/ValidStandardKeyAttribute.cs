/*
 * Validation attribute that accepts a value only when it matches the regular expression in
 * Constants.Keys.ValidStandardKeyRegex.
 */
using System.ComponentModel.DataAnnotations;
using ObmeLia.Configuration;

namespace ObmeLia.DataAnnotations
{
    public class ValidStandardKeyAttribute : RegularExpressionAttribute
    {
        public ValidStandardKeyAttribute() : base(Constants.Keys.ValidStandardKeyRegex)
        { }
    }
}
