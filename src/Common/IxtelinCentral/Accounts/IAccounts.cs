namespace Common.IxtelinCentral.Accounts
{
    /// <summary>
    /// The signed-in Ixtelin Central account, as the host's token filter asks for it.
    /// </summary>
    public interface IAccounts
    {
        bool IsLoggedInUser(bool refresh);

        IxtelinUser GetIxtelinUser();
    }

    public class IxtelinUser
    {
        public string Token { get; set; }
    }
}
