/*
 * Holds one hexadecimal public-key string as a compile-time constant for code inside the assembly
 * to reference.
 */
namespace Dalnovik
{
    internal static class StrongName
    {
        /// <summary>
        /// Being const, the value is compiled into each place that uses it, so changing it requires
        /// rebuilding those users.
        /// </summary>
        public const string PublicKey = "00240000048000009400000006020000002400005253413100040000010001007b6f2ebcebbc71d452c6726825c9cacbaf1eff5ae9cc943a26922714fe49793b0df6366d3ac91999c41832d66dc022c9a77969537159d4bc2c19854a8ff6091dd574228b569cb402ac47dd314e57175b75d20a3ab3b06a60d9f6848122ec87c8b08fd0f9ce60daceda0f54e20de680da6efdb748d4111dc93963de6809ed9994";
    }
}
