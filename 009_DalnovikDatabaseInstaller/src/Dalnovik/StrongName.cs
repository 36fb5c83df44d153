namespace Dalnovik
{
    /// <summary>
    /// This is just here to make the assembly signable
    /// </summary>
    internal static class StrongName
    {
        /// <summary>
        /// This can be used from other assemblies to require them to be signed with our key,
        /// add the following to AssemblyInfo.cs to use it:
        /// [assembly: AssemblyKeyName("Dalnovik.DatabaseInstaller.dll")]
        /// [assembly: InternalsVisibleTo("TheOtherAssembly, Version=3.9.52272.1, PublicKey=" + StrongName.PublicKey)]
        /// </summary>
        public const string PublicKey =
            "00240000048000009400000006020000002400005253413100040000010001007b6f2ebcebbc71d452c6726825c9cacbaf1eff5ae9cc943a26922714fe49793b0df6366d3ac91999c41832d66dc022c9a77969537159d4bc2c19854a8ff6091dd574228b569cb402ac47dd314e57175b75d20a3ab3b06a60d9f6848122ec87c8b08fd0f9ce60daceda0f54e20de680da6efdb748d4111dc93963de6809ed9994";
    }
}
