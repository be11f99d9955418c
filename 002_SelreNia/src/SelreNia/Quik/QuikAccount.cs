/*
 * Carries one trading account's identifier, name, class codes and client codes as a WCF data
 * contract, which QuikConnector.OnAccounts passes on to the service in an array.
 */
using System.Runtime.Serialization;

namespace SelreNia.Quik
{
    /// <summary>
    /// The contract name and namespace are part of what DataContractSerializer writes, so the peer
    /// on the other side of the pipe has to declare the same values for these members to
    /// deserialize.
    /// </summary>
    [DataContract(Name = "QuikAccount", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
    internal sealed class QuikAccount
    {
        /// <summary>
        /// Serialization reads and writes through the properties, because the DataMember attributes
        /// sit on them and not on these fields.
        /// </summary>
        private string accountId;
        private string name;
        private string classCodes;
        private string clientCodes;

        /// <summary>
        /// Идентификатор торгового счета
        /// </summary>
        [DataMember(Name = "AccountID")]
        public string AccountId
        {
            get { return accountId; }
            set { accountId = value; }
        }

        /// <summary>
        /// Название торгового счета
        /// </summary>
        [DataMember(Name = "Name")]
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// Классы бумаг торгового счета
        /// </summary>
        [DataMember(Name = "ClassCodes")]
        public string ClassCodes
        {
            get { return classCodes; }
            set { classCodes = value; }
        }

        /// <summary>
        /// Код клиента
        /// </summary>
        [DataMember(Name = "ClientCodes")]
        public string ClientCodes
        {
            get { return clientCodes; }
            set { clientCodes = value; }
        }
    }
}
