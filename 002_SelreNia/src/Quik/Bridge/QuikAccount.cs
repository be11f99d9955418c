/*
 * A serializable record for one trading account, passed to the service through the bridge's
 * OnAccounts call. It holds four string fields, each exposed through a property marked as a data
 * member. The DataMember names, not the C# property names, are what goes on the wire.
 */
using System.Runtime.Serialization;

namespace Quik.Bridge
{
    /// <summary>
    /// DataContractSerializer matches types by contract name and namespace, so both must equal what
    /// the receiving side expects. Nothing is initialised here, so unset fields stay null.
    /// </summary>
    [DataContract(Name = "QuikAccount", Namespace = "http://schemas.datacontract.org/2004/07/SelreNia.Quik")]
    internal sealed class QuikAccount
    {
        private string accountId;

        private string name;

        private string classCodes;

        private string clientCodes;

        /// <summary>
        /// The wire name "AccountID" differs in case from the property, so rename the property
        /// freely but keep this string.
        /// </summary>
        [DataMember(Name = "AccountID")]
        public string AccountId
        {
            get
            {
                return this.accountId;
            }
            set
            {
                this.accountId = value;
            }
        }

        [DataMember(Name = "Name")]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        [DataMember(Name = "ClassCodes")]
        public string ClassCodes
        {
            get
            {
                return this.classCodes;
            }
            set
            {
                this.classCodes = value;
            }
        }

        [DataMember(Name = "ClientCodes")]
        public string ClientCodes
        {
            get
            {
                return this.clientCodes;
            }
            set
            {
                this.clientCodes = value;
            }
        }
    }
}
