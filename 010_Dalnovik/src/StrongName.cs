using System.Reflection;
using System.Runtime.CompilerServices;

#if DEBUG
[assembly: AssemblyConfiguration("Debug")]
#else
[assembly: AssemblyConfiguration("Release")]
#endif

// Allow Entities.Unittests to access internal fields and methods
[assembly: InternalsVisibleTo("Entities.Unittests, PublicKey=" + Dalnovik.StrongName.PublicKey)]

namespace Dalnovik
{
	internal static class StrongName
	{
		// NOTE: This value is made visible to other assemblies in the project via the InternalsVisibleTo attribute.
		// ReSharper disable once InconsistentNaming
		public const string PublicKey =
			  "00240000048000009400000006020000002400005253413100040000010001007b"
			+ "6f2ebcebbc71d452c6726825c9cacbaf1eff5ae9cc943a26922714fe49793b0df6"
			+ "366d3ac91999c41832d66dc022c9a77969537159d4bc2c19854a8ff6091dd574228"
			+ "b569cb402ac47dd314e57175b75d20a3ab3b06a60d9f6848122ec87c8b08fd0f9c"
			+ "e60daceda0f54e20de680da6efdb748d4111dc93963de6809ed9994";
	}
}
