/*
 * Immutable description of a security group: its display name, SQL user name, database role name
 * and description. ToString returns the display name.
 */
namespace Dalnovik.DatabaseInstaller
{
    internal class SecurityGroup
    {
        public SecurityGroup(string name, string sqlUserName, string roleName, string description)
        {
            this.Name = name;
            this.Description = description;
            this.SqlUserName = sqlUserName;
            this.RoleName = roleName;
        }

        public string Name { get; private set; }

        public string Description { get; private set; }

        public string SqlUserName { get; private set; }

        public string RoleName { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
