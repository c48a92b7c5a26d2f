/*
 * Builds a flattened copy of a CAD document. Each part occurrence of the original becomes a direct
 * child of the copy's new root, keeping the occurrence's transform and the part's names.
 */
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.Cad.Implementation.FormatUtility
{
	public static class FormatHelpers
	{
		// A copy of the document whose root holds one instance per part occurrence, with the occurrence's transform
		public static ICadDocument CopyAndCollapseAssemblies ( ICadDocument cadDocument )
			{
			var copy = new CadDocument ( cadDocument );
			CadProduct product = copy.GetProduct ( );
			ICadAssembly root = product.CreateRootAssembly ( );
			foreach ( CadOccurrence occurrence in cadDocument.GetProduct ( ).Occurrences )
				{
				CadInstance instance = product.CreateCadInstance ( );
				instance.ReferencedEntity = occurrence.Part;
				instance.Name = occurrence.Part.Name;
				instance.ResetPublishedName ( occurrence.Part.PublishedName );
				instance.SetTransform ( occurrence.Transform );
				root.AddInstance ( instance );
				}
			// Occurrences are regenerated from the new flat root before any caller reads them.
			product.RebuildOccurrenceTree ( );
			return ( copy );
			}
	}
}
