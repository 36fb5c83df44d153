namespace Dalnovik.GroupPolicy
{
    /// <summary>
    /// Represents a GPO link in Active Directory.
    /// </summary>
    public class GpLink
    {
        /// <summary>
        /// Holds the raw gPLink option bits of this link. Only Disable and Force are tested here.
        /// </summary>
        private readonly GroupPolicyLinkOption _options;

        /// <summary>
        /// Gets the path of the GPO which the link points to.
        /// </summary>
        public string GpoPath { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="GpLink"/> class.
        /// </summary>
        /// <param name="link">Link text (path of the GPO).</param>
        /// <param name="options">Options.</param>
        public GpLink(string link, int options)
        {
            GpoPath = link;
            // The int is cast without a range check, so unknown bits are kept and the flag tests
            // below ignore them.
            _options = (GroupPolicyLinkOption) options;
        }

        /// <summary>
        /// Gets a value indicating whether this link is disabled.
        /// </summary>
        public bool IsDisabled
        {
            // This is a bit test, so a link with both Disable and Force set reports true for each.
            get { return ((_options & GroupPolicyLinkOption.Disable) == GroupPolicyLinkOption.Disable); }
        }

        /// <summary>
        /// Gets a value indicating whether this link is forced.
        /// </summary>
        public bool IsForced
        {
            get { return ((_options & GroupPolicyLinkOption.Force) == GroupPolicyLinkOption.Force); }
        }
    }
}
