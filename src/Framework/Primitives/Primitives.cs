/*
 * Collects polylines over one shared vertex list, grouped by primitive type and colour.
 * NewOrReusePrimitiveGroup returns the existing group whose type and colour match exactly, or adds
 * a new one. Each index list added to a group is one polyline. AppendPrimitives adds another set's
 * vertices at the end and shifts its indices to match.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Primitives
{
	public enum PrimitiveType
	{
		PolyLine,
	}

	// What a font gives the text drawn in it
	public interface IFontInfo
	{
		Double Height { get; }
	}

	// Primitives of one type and colour: each index list is one primitive (a polyline) through the set's vertices
	public interface IPrimitiveGroup
	{
		PrimitiveType Type { get; }
		Color4f Color { get; }
		List<List<Int32>> IndexLists { get; }
	}

	public interface IPrimitives
	{
		List<Coords3f> Vertices { get; }
		List<IPrimitiveGroup> Groups { get; }
		Int32 AddVertex ( Coords3f vertex );
		IPrimitiveGroup NewOrReusePrimitiveGroup ( PrimitiveType type, Color4f color );
		void AddVertexIndexList ( IPrimitiveGroup group, List<Int32> indices );
		void AppendPrimitives ( IPrimitives other );
	}

	public class PrimitiveGroup : IPrimitiveGroup
	{
		public PrimitiveType Type { get; set; }
		public Color4f Color { get; set; }
		public List<List<Int32>> IndexLists { get; } = new List<List<Int32>> ( );
	}

	public class Primitives : IPrimitives
	{
		public List<Coords3f> Vertices { get; } = new List<Coords3f> ( );
		public List<IPrimitiveGroup> Groups { get; } = new List<IPrimitiveGroup> ( );

		public Int32 AddVertex ( Coords3f vertex )
			{
			this.Vertices.Add ( vertex );
			// Returns the index of the new vertex; equal vertices are not merged.
			return ( this.Vertices.Count - 1 );
			}

		public IPrimitiveGroup NewOrReusePrimitiveGroup ( PrimitiveType type, Color4f color )
			{
			// Colour equality compares each float exactly, so 0.5 and 0.50001 lead to two groups.
			IPrimitiveGroup group = this.Groups.Find ( g => g.Type == type && g.Color.Equals ( color ) );
			if ( group == null )
				{
				group = new PrimitiveGroup { Type = type, Color = color };
				this.Groups.Add ( group );
				}
			return ( group );
			}

		public void AddVertexIndexList ( IPrimitiveGroup group, List<Int32> indices )
			{
			// The list itself is stored, so later changes to it show up in the group.
			group.IndexLists.Add ( indices );
			}

		public void AppendPrimitives ( IPrimitives other )
			{
			// For example, with 4 vertices here, another set's list [0,1,2] becomes [4,5,6]. Its
			// groups merge with any of the same type and colour.
			Int32 offset = this.Vertices.Count;
			this.Vertices.AddRange ( other.Vertices );
			foreach ( IPrimitiveGroup otherGroup in other.Groups )
				{
				IPrimitiveGroup group = this.NewOrReusePrimitiveGroup ( otherGroup.Type, otherGroup.Color );
				foreach ( List<Int32> indices in otherGroup.IndexLists )
					this.AddVertexIndexList ( group, indices.ConvertAll ( i => i + offset ) );
				}
			}
	}
}
