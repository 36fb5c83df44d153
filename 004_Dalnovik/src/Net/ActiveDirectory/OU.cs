namespace Dalnovik.Net.ActiveDirectory
{
	/// <summary>
	/// An organizational unit or other container below a domain.
	/// </summary>
	public class OU : ActiveDirectoryContainerBase
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="OU"/> class.
		/// </summary>
		/// <param name="ldapPath">The LDAP path of the container.</param>
		/// <param name="name">The name of the container.</param>
		/// <param name="className">The directory class, for example "organizationalUnit" or "container".</param>
		/// <param name="parent">The container holding this one.</param>
		public OU(string ldapPath, string name, string className, ActiveDirectoryContainerBase parent)
			: base(ldapPath, name, className, parent)
		{
		}

		/// <summary>
		/// Gets the domain the container belongs to, the root domain of its parent.
		/// </summary>
		public override Domain RootDomain
		{
			get { return Parent.RootDomain; }
		}
	}
}
