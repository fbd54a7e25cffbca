/*
 * Validates user names and e-mail addresses with regular expressions. IsValidEmail first rewrites
 * the domain to ASCII through DomainMapper, which signals failure through the instance field
 * invalid, then matches the whole address; a timeout in either regex step counts as invalid.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CleanStart.UserInfo
{
    public sealed class RegexUtilities
    {
        /// <summary>
        /// Shared by IsValidEmail and DomainMapper and stored on the instance, so concurrent calls
        /// on one instance share it.
        /// </summary>
        bool invalid;

        public bool IsValidUserName(string _value)
        {
            try
            {
                if(string.IsNullOrEmpty(_value))
                {
                    return(false);
                }

                // Accepts one or more characters other than ^ / space ' < > [ ] and the double
                // quote, so "john.doe" passes and "john doe" fails.
                Regex regEx = new Regex("^[^\\^\\/ '\\<>\\[\\]\\\"\"]+$");
                return regEx.IsMatch(_value);
            }
            catch (Exception)
            {
                return (false);
            }

        }

        public bool IsValidEmail(string strIn)
        {
            // Return true if strIn is in valid e-mail format.
            invalid = false;
            if (String.IsNullOrEmpty(strIn))
                return false;

            // Use IdnMapping class to convert Unicode domain names.
            string[] split = strIn.Split('@');
            if (split.Length < 2)
            {
                return false;
            }

            if (split[0].Length > 64)
            {
                return false;
            }

            try
            {
                strIn = Regex.Replace(strIn, @"(@)(.+)$", this.DomainMapper, RegexOptions.None, TimeSpan.FromMilliseconds(200));
            }
            catch (RegexMatchTimeoutException) 
            { 
                return false; 
            }


            if (invalid)
                return false;

            // The local part is either a quoted string or characters that start and end with a
            // letter or digit and never contain two dots in a row; the domain is a bracketed IPv4
            // literal or labels ending in a top-level label of 2 to 24 characters, all
            // case-insensitive.
            try
            {
                // Return true if strIn is in valid e-mail format. 
                return Regex.IsMatch(strIn,
                      @"^(?(\"")(\"".+?(?<!\\)\""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))" +
                      @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
            }
            catch (RegexMatchTimeoutException) 
            { 
                return false; 
            }
        }
        private string DomainMapper(Match match)
        {
            // IdnMapping class with default property values.
            IdnMapping idn = new IdnMapping();

            string domainName = match.Groups[2].Value;
            try
            {
                domainName = idn.GetAscii(domainName);
            }
            catch (ArgumentException)
            {
                invalid = true;
            }
            return match.Groups[1].Value + domainName;
        }
    }
}
