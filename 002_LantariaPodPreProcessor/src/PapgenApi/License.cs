/*
 * Static licence helpers. One matches a dotted four-part page address against a licence pattern,
 * where "*" accepts all remaining parts. The other recognises the three encrypted template names
 * by exact match.
 */
using System;


using NPapgen;

namespace Lantaria.Pod.PreProcessor.PapgenApi
{
    /// <summary>
    /// Tools for license handling
    /// </summary>
    public class License
    {

        /// <summary>
        /// Returns true if pageAddress is one among those permitted by
        /// licenseAddress
        /// </summary>
        /// <param name="pageAddress"></param>
        /// <param name="licenseAddress"></param>
        /// <returns></returns>
        public static bool ContainsPageAddress(string pageAddress, string licenseAddress)
        {
            // Addresses without exactly four dot-separated parts never match; "10.2.3" gives three
            // parts and returns false.
            string[] parts = pageAddress.Split(('.'));
            if (parts.Length != 4)
            {
                return false;
            }

            string[] licenseParts = licenseAddress.Split(('.'));
            for (int i = 0; i < 4; i++)
            {
                if (licenseParts[i] == "*")
                {
                    return true;
                }
                if (licenseParts[i] != parts[i])
                {
                    return false;
                }
            }

            return true;
        }


        const string ENCRYPTED_TEMPLATE_NAME_A4 = "Encrypted Data Push and Copy A4";
        const string ENCRYPTED_TEMPLATE_NAME_A2 = "Encrypted Data Push and Copy A2";
        const string ENCRYPTED_TEMPLATE_NAME_A0 = "Encrypted Data Push and Copy A0";

        /// <summary>
        /// Checks if a template uses encrypted data push and copy
        /// </summary>
        /// <param name="templateName"></param>
        /// <returns></returns>
        public static bool IsEncrypted(string templateName)
        {
            // The comparison is ordinal and case-sensitive, and a null templateName returns false
            // because Equals is called on the constant.
            if (ENCRYPTED_TEMPLATE_NAME_A4.Equals(templateName))
                return true;
            if (ENCRYPTED_TEMPLATE_NAME_A2.Equals(templateName))
                return true;
            if (ENCRYPTED_TEMPLATE_NAME_A0.Equals(templateName))
                return true;
            return false;
        }

    }
}
