/*
 * Loads a stroke font from a text file into a map from character code to stroke data, then turns
 * strings into polylines placed in space by a matrix. The constructor reads the whole file:
 * leading lines starting with "/" are skipped, the next line gives the grid size, and each later
 * entry runs across lines until one ends with ";". TextToPolylines builds every character into a
 * fresh primitives set and appends it to the caller's set only if all characters were found. The
 * success flag and the parsing fields are instance state, so calls on one reader should not
 * overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	public class StrokeData
	{
		public string data;

		public StrokeData(string entData) { this.data = entData; }
	}
	public class CatiaFontReader
	{
		/// <summary>
		/// When a code appears more than once in the file, only its first entry is kept.
		/// </summary>
		readonly Dictionary<int, StrokeData> entityDict = new Dictionary<int, StrokeData>();
		/// <summary>
		/// Set to false by GetStrokeDataForChar when a character has no entry, and read back by
		/// TextToPolylines.
		/// </summary>
		bool success = true;
		int currentTag;
		int xGrid;
		int yGrid;
		/// <summary>
		/// Carries an entry across lines: true while the last line read did not end with ";", so
		/// the next line is appended to currentData.
		/// </summary>
		bool unfinishedEntity = false;
		string currentData;

		public CatiaFontReader(string fontFileName)
		{

			ReadFile(fontFileName);
		}

		public bool TextToPolylines(string text, Vector3d textPosition, IFontInfo fontInfo, Vector3d xVector, Vector3d yVector, Color4f lineColor, IPrimitives primitives)
		{
			var matrix = new Matrix4x4();
			matrix.SetTranslate(textPosition);
			matrix.SetRotations(xVector, yVector);

			// Reset here so that a missing character in an earlier call does not fail this one.
			success = true;
			var polys = GetStrokeDataForString(text, fontInfo, lineColor, matrix);

			if (success)
			{
				primitives.AppendPrimitives(polys);
			}

			return success;
		}

		IPrimitives GetStrokeDataForString(string text, IFontInfo fontInfo, Color4f color, Matrix4x4 matrix)
		{
			IPrimitives primitives = new Primitives();

			var polyGroup = primitives.NewOrReusePrimitiveGroup(PrimitiveType.PolyLine, color);

			for (int i = 0; i < text.Count(); i++)
			{
				GetStrokeDataForChar(Convert.ToInt32(text[i]), fontInfo, color, matrix, i, ref primitives, polyGroup);
			}
			return primitives;
		}

		void GetStrokeDataForChar(int charCode, IFontInfo fontInfo, Color4f color, Matrix4x4 matrix, int xIndex, ref IPrimitives primitives, IPrimitiveGroup polyGroup)
		{
			// The missing character adds nothing, but later characters are still built. The whole
			// result is then dropped by TextToPolylines.
			if (!entityDict.ContainsKey(charCode))
			{
				success = false;
				return;
			}

			var charData = entityDict[charCode].data;
			// Grid units become output units through this factor, e.g. Height 10 with yGrid 20
			// gives 0.5.
			var heightScale = (float)fontInfo.Height / yGrid;

			string[] decomposedData = charData.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			var indexList = new List<int>();
			int startX = 0;
			int startY = 0;
			// Each character is shifted right by its index times the grid width, e.g. index 2 with
			// xGrid 30 starts at 60 grid units.
			int charToMoveX = xIndex * xGrid;

			// Tokens are read as x, y pairs. A pair whose first token is ";" adds no point.
			for (int i = 0; i < decomposedData.Length; i += 2)
			{
				if (decomposedData[i] != ";")
				{
					int x = Convert.ToInt32(decomposedData[i]);
					int y = Convert.ToInt32(decomposedData[i + 1]);

					//if this is an ending
					if (x == 128 && y == 0)
					{
						// The pair 128 0 closes the current polyline and starts a new one.
						primitives.AddVertexIndexList(polyGroup, indexList);
						//clear the indexCoords and vertex coords
						indexList = new List<int>();
					}
					else
					{
						// The first pair is absolute and every later pair is an offset from the
						// previous point, e.g. 10 5 then 2 -1 gives 12 4. Offsets keep adding up
						// across polyline breaks.
						if (i == 0)
						{
							startX = x;
							startY = y;
						}
						else
						{
							startX += x;
							startY += y;
						}
						float hScaleX = (charToMoveX + startX) * heightScale;
						float hScaleY = startY * heightScale;

						var point = new Vector3d(hScaleX, hScaleY, 0);
						var transformedPoint = matrix.TransformPosition(point);
						Coords3f vertex = new Coords3f(transformedPoint);
						indexList.Add(primitives.AddVertex(vertex));
					}
				}
			}

			// Flushes the last polyline, which may be empty.
			primitives.AddVertexIndexList(polyGroup, indexList);
		}

		void ReadFile(string fontFileName)
		{
			using (StreamReader sr = File.OpenText(fontFileName))
			{
				string currentLine;
				do
				{
					currentLine = sr.ReadLine();
				} while (currentLine != null && currentLine.StartsWith("/"));

				// This line must hold exactly two integers, grid width then height, or an
				// exception is thrown.
				GetXYGridDimensions(currentLine);

				while ((currentLine = sr.ReadLine()) != null)
				{
					ReadData(currentLine);
				}
			}
		}

		void GetXYGridDimensions(string str)
		{
			string[] decomposedData = str.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

			if (decomposedData.Length != 2)
			{
				throw new Exception("GetXYGridDimensions Expected two ints: " + str);
			}

			xGrid = int.Parse(decomposedData[0]);
			yGrid = int.Parse(decomposedData[1]);
		}

		void ReadData(string readLine)
		{
			// Blank lines are skipped without changing whether an entry is still open.
			if (string.IsNullOrWhiteSpace(readLine)) return;

			//if this is a new current entity
			if (unfinishedEntity == false)
				ReadNewCurrentEntity(readLine);
			//else if we are in the middle of a current entity
			else
				ReadUnfinishedCurrentEntity(readLine);

			//determine if this the currentAscii has ended or carried over to another line
			unfinishedEntity = readLine.EndsWith(";") == false;

			//if we are not in the middle of a current entity and we don't already have the current entity, store it.
			if (unfinishedEntity == false && !entityDict.ContainsKey(currentTag))
				entityDict.Add(currentTag, new StrokeData(currentData));
		}

		void ReadUnfinishedCurrentEntity(string readLine)
		{
			currentData += " " + readLine;
		}

		void ReadNewCurrentEntity(string readLine)
		{
			if (string.IsNullOrWhiteSpace(readLine)) return;

			// Step files can't be split with an "=" so we evaluate the
			//  whole line
			ParseEntity(readLine);
		}

		void ParseEntity(string readLine)
		{
			currentTag = ReadStartTag(readLine);
			currentData = ReadStartData(readLine);
		}

		string ReadStartData(string readLine)
		{
			return readLine.Substring(6);
		}

		int ReadStartTag(string readLine)
		{
			// Characters 2 to 5 are read as hexadecimal, e.g. "0041" gives 65, the code of 'A'.
			return Convert.ToInt32(readLine.Substring(2, 4), 16);
		}
	}
}
