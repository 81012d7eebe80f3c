// Stand-in for the Ixtelin Central sign-in service, which can't be had here. A user is signed in
// while the file named by the "ixtelin_token_file" app setting, under CommonApplicationData,
// exists; its text is the user's token. The file is read afresh on every call, so deleting it signs
// the user out.
using Common.IxtelinCentral.Accounts;

using System;
using System.Configuration;
using System.IO;

namespace IxtelinCentral
{
    public class IxtelinCentralAccounts : IAccounts
    {
        private static string TokenFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            ConfigurationManager.AppSettings["ixtelin_token_file"]);

        public bool IsLoggedInUser(bool refresh)
        {
            return File.Exists(TokenFile);
        }

        public IxtelinUser GetIxtelinUser()
        {
            return File.Exists(TokenFile) ? new IxtelinUser { Token = File.ReadAllText(TokenFile).Trim() } : null;
        }
    }
}
