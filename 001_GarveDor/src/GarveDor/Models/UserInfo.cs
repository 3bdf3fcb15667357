using System.Collections.Generic;

namespace GarveDor.Models
{
    public class UserInfo
    {
        public class AccountInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }

        public string CustomerName { get; set; }
        public string CustomerId { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsAdmin { get; set; }
        public List<AccountInfo> AccountList { get; set; }
    }
}
