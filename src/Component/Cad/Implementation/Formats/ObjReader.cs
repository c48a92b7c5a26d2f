/*
 * Imports a Wavefront OBJ text file into a CAD document. ReadObjFile prepares the document, an
 * import report and a top-level assembly named after the file, then ReadFile passes each line to
 * ReadData. Vertex lines build one file-wide position list in meters, each "g" line creates a part
 * with its own instance, and face lines are fan-split into triangles and queued in faceVertList
 * until the next vertex or group line, or the end of the file, moves them into the current group's
 * mesh. A "mtllib" line is parsed when it is met, so later "usemtl" lines can color groups. After
 * reading, SetPartMeshes optionally welds, heals or splits each group mesh by a break angle and
 * attaches it to the group's part; WriteGroupToFile writes a mesh back out in the same line
 * format, in inches.
 */
namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Selmevex.Core.Framework.Documents;
    using Selmevex.Core.Framework.Primitives.Mesh;
    using Selmevex.Core.Framework.Primitives.Mesh.FaceFeature;
    using Selmevex.Core.Framework.Utility;
    using Selmevex.Core.Framework.Utility.Math;

    /// <summary>
    /// Holds parse state across the lines of one file: the global vertex list, the group being
    /// filled, the queued triangles and the materials read so far. ReadData depends on earlier
    /// lines having set that state, so lines must be fed in file order.
    /// </summary>
    public class ObjReader
    {

        /// <summary>Determine whether the format is Rentero's OBJ</summary>
        /// <param name="objFileName">[i] name of obj file to read</param>
        /// <param name="isRentero">[o] true, if it is Rentero's OBJ file</param>
        /// <returns>output arguments of the functional class</returns>
        public static IOutputArgs IsRenteroObjFile(string objFileName, out bool isRentero)
        {
            // Only the first line is inspected: the loop body returns on its first pass. An empty
            // file leaves the loop at once and yields false with Success still true, and an I/O
            // error yields false with Success false.
            IOutputArgs outArgs = new CoreOutputArgs() { Success = true };
            try
            {
                using (StreamReader streamReader = File.OpenText(objFileName))
                {
                    string readLine;
                    while ((readLine = streamReader.ReadLine()) != null)
                    {
                        // This is the same header line that WriteGroupToFile writes as the first
                        // line of its output.
                        isRentero = readLine.StartsWith("# Rentero Proprietary Data | IVT OBJ Version 1.0", StringComparison.InvariantCulture);
                        return outArgs;
                    }
                }
            }
            catch (Exception ex)
            {
                outArgs.ErrorMessage = ex.Message;
                outArgs.Success = false;
            }

            isRentero = false;
            return outArgs;
        }

        /// <summary>
        /// Resets the lists and the material table for a new file and takes the directory used to
        /// resolve "mtllib" names. For an input "dir/model.obj" with debugHealing set, failed
        /// groups are dumped under "dir/model_children".
        /// </summary>
        private void Init(string objFileName)
        {
            this.vertexList = new List<Coords3f>();
            this.groupList = new List<ObjGroup>();
            this.materialDictionary = new Dictionary<string, ObjMaterial>();
            this.objFilePath = Path.GetDirectoryName(objFileName);
            if (debugHealing && !string.IsNullOrEmpty(objFileName) && !string.IsNullOrEmpty(this.objFilePath))
            {
                this.objChildPathDirectory = Path.Combine(this.objFilePath, Path.GetFileNameWithoutExtension(objFileName) + "_children");
            }
            this.faceVertList = new List<List<int>>();
        }

        /// <summary>
        /// Order matters: Init must run before any line is parsed, and the report log and top-level
        /// assembly must exist before ReadFile, because CreateNewGroup adds part instances to that
        /// assembly and ReadData writes to the log. cadDoc is passed by ref so a caller passing
        /// null gets back the document created here.
        /// </summary>
        public IOutputArgs ReadObjFile(string objFileName, ref ICadDocument cadDoc, int impActId, ObjFormatOptions objFormatOptions)
        {
            this.Init(objFileName);

            this.importActionId = impActId;
            this.objOptions = objFormatOptions;

            this.objFileUnitsToMeters = objFormatOptions.objFileUnitsToMeters;
            if (cadDoc == null)
            {
                cadDoc = new CadDocument();
            } 
            if (cadDoc.GetProduct().RootAssembly == null)
            {
                cadDoc.GetProduct().CreateRootAssembly();
            }

            this.cadDocument = cadDoc;

            // An existing report for the same action id is reused and then cleared, so repeated
            // imports under one id keep only the latest messages.
            this.reportLog = CreateImportReportLog(ref this.cadDocument, this.importActionId);

            string fileName = Path.GetFileName(objFileName);
            this.reportLog.ClearLog();
            this.reportLog.AddLogLine("Processing object: " + fileName);

            // Every group part created later hangs under this assembly, which in turn is placed
            // under the root assembly through the instance below.
            this.topLevelAssembly = this.cadDocument.GetProduct().CreateCadAssembly();
            this.topLevelAssembly.Name = string.Copy(fileName);
            this.topLevelAssembly.ResetPublishedName(string.Copy(fileName));
            this.topLevelAssembly.ActionId = this.importActionId;

            var instance = this.cadDocument.GetProduct().CreateCadInstance();
            instance.ReferencedEntity = this.topLevelAssembly;
            instance.Name = fileName;
            instance.ResetPublishedName(string.Copy(fileName));
            instance.SetTransform(new Matrix4x4());
            instance.ActionId = this.importActionId;

            cadDoc.GetProduct().RootAssembly.AddInstance(instance);

            return this.ReadFile(objFileName);
        }

        /// <summary>This function populates and returns report log of ImportExportAction with given Id. Make sure the report log is created and added to the document</summary>
        /// <param name="cadDocument">[i] cad document</param>
        /// <param name="importActionId">[i] id of import action</param>
        /// <returns>report log of the import action</returns>
        private static ImportExportReport CreateImportReportLog(ref ICadDocument cadDocument, int importActionId)
        {
            if (cadDocument == null)
            {
                cadDocument = new CadDocument();
            }

            var reportLog = cadDocument.GetImportExportReport(importActionId);
            if (reportLog == null)
            {
                reportLog = new ImportExportReport { ActionId = importActionId };
                cadDocument.AddImportExportReport(reportLog);
            }

            return reportLog;
        }

        /// <summary>
        /// Any exception while reading or parsing a line stops the read and is returned as an error
        /// message. In that case meshes are not finalized and the occurrence tree is not rebuilt,
        /// although parts and instances already created for earlier groups stay in the document.
        /// </summary>
        private IOutputArgs ReadFile(string objFileName)
        {
            IOutputArgs outArgs = new CoreOutputArgs() { Success = true };
            try
            {
                using (StreamReader streamReader = File.OpenText(objFileName))
                {
                    string readLine;
                    while ((readLine = streamReader.ReadLine()) != null)
                    {
                        this.ReadData(readLine);
                    }
                }
            }
            catch (Exception ex)
            {
                outArgs.ErrorMessage = ex.Message;
                outArgs.Success = false;
            }

            if (outArgs.Success)
            {
                // set the meshes in all groups
                this.SetPartMeshes();

                // build the occurrence tree
                this.cadDocument.GetProduct().RebuildOccurrenceTree();
            }        

            return outArgs;
        }

        /// <summary>
        /// The material file name is resolved against the OBJ file's directory. A failure is only
        /// returned; ReadData logs it and the OBJ read continues without those materials.
        /// </summary>
        private IOutputArgs ReadMaterialFile(string mtlFileName)
        {
            IOutputArgs outArgs = new CoreOutputArgs() { Success = true };

            string mtlFile = Path.Combine(this.objFilePath, mtlFileName);

            try
            {
                using (StreamReader streamReader = File.OpenText(mtlFile))
                {
                    string readLine;
                    while ((readLine = streamReader.ReadLine()) != null)
                    {
                        this.ReadMaterialData(readLine);
                    }
                }
            }
            catch (Exception ex)
            {
                outArgs.ErrorMessage = ex.Message;
                outArgs.Success = false;
            }

            return outArgs;
        }

        /// <summary>
        /// Only "newmtl", "Kd" and "d" lines are used; every other line is ignored. A "Kd" or "d"
        /// line before any "newmtl" has no current material and throws, and a repeated material
        /// name makes Dictionary.Add throw; either ends the material read at that line.
        /// </summary>
        private void ReadMaterialData(string readLine)
        {
            if (readLine.StartsWith("newmtl ", StringComparison.InvariantCulture))
            {
                var materialName = readLine.Substring(7);
                this.currentMaterial = CreateNewMaterial(materialName);
                this.materialDictionary.Add(materialName, this.currentMaterial);
            }
            else if (readLine.StartsWith("Kd ", StringComparison.InvariantCulture))
            {
                // Expects three space-separated values after "Kd "; they are taken as 0 to 1 color
                // components, with alpha set to 1.0.
                string[] kdEntries = readLine.Substring(3).Split(' ');
                Color4f color = new Color4f(Convert.ToDouble(kdEntries[0], CultureInfo.InvariantCulture), 
                                            Convert.ToDouble(kdEntries[1], CultureInfo.InvariantCulture), 
                                            Convert.ToDouble(kdEntries[2], CultureInfo.InvariantCulture), 
                                            1.0);
                this.currentMaterial.diffuseColor = color;
            }
            else if (readLine.StartsWith("d ", StringComparison.InvariantCulture))
            {
                var dValue = readLine.Substring(2);
                // The dissolve value also becomes the diffuse alpha, for example "d 0.5" gives
                // alpha 0.5. A later "Kd" line for the same material resets alpha to 1.0 while the
                // transparency field keeps 0.5.
                this.currentMaterial.transparency = (float)Convert.ToDouble(dValue, CultureInfo.InvariantCulture);
                this.currentMaterial.diffuseColor = new Color4f(this.currentMaterial.diffuseColor.R, this.currentMaterial.diffuseColor.G, this.currentMaterial.diffuseColor.B, this.currentMaterial.transparency);
            }
        }

        private static ObjMaterial CreateNewMaterial(string materialName)
        {
            return new ObjMaterial
            {
                name = materialName
            };
        }

        /// <summary>
        /// Writes the whole position list first, then one group and material line, then one
        /// triangle per strip step. Face lines use the OBJ 1-based numbering, obtained by adding
        /// one to each vertex's position index.
        /// </summary>
        public static void WriteGroupToFile(string filePath, PartMesh originalPartMesh, ObjGroup group)
        {
            // get the vertex and index list from the part
            FileStream fileStream = File.Open(filePath, FileMode.Create);
            if (fileStream != null)
            {
                string lineToWrite = "# Rentero Proprietary Data | IVT OBJ Version 1.0";
                byte[] bytesToWrite = Encoding.UTF8.GetBytes(lineToWrite + "\n");
                fileStream.Write(bytesToWrite, 0, bytesToWrite.Length);

                foreach (var position in originalPartMesh.PositionList)
                {
                    // A position of 0.0254 m is written as 1.000000, with six decimals and
                    // invariant culture.
                    lineToWrite = "v " + (position.x * 39.37007874015748).ToString("F6", CultureInfo.InvariantCulture) + " " + (position.y * 39.37007874015748).ToString("F6", CultureInfo.InvariantCulture) + " " + (position.z * 39.37007874015748).ToString("F6", CultureInfo.InvariantCulture);    // convert meters to inches
                    bytesToWrite = Encoding.UTF8.GetBytes(lineToWrite + "\n");
                    fileStream.Write(bytesToWrite, 0, bytesToWrite.Length);
                }

                lineToWrite = "";
                bytesToWrite = Encoding.UTF8.GetBytes(lineToWrite + "\n");
                fileStream.Write(bytesToWrite, 0, bytesToWrite.Length);
                lineToWrite = "g " + group.name;
                bytesToWrite = Encoding.UTF8.GetBytes(lineToWrite + "\n");
                fileStream.Write(bytesToWrite, 0, bytesToWrite.Length);
                // Each channel is scaled to 0 to 255 and truncated, so 0.5 becomes 127.
                // AddColorToGroup reads this form back, dividing by 255.
                lineToWrite = "usemtl " + "Color:" +
                    ((uint)(group.color.R * 255)).ToString() + ":" +
                    ((uint)(group.color.G * 255)).ToString() + ":" +
                    ((uint)(group.color.B * 255)).ToString() + ":" +
                    ((uint)(group.color.A * 255)).ToString();
                bytesToWrite = Encoding.UTF8.GetBytes(lineToWrite + "\n");
                fileStream.Write(bytesToWrite, 0, bytesToWrite.Length);
                lineToWrite = "";
                bytesToWrite = Encoding.UTF8.GetBytes(lineToWrite + "\n");
                fileStream.Write(bytesToWrite, 0, bytesToWrite.Length);

                // resort it to create the faces
                foreach (var face in originalPartMesh.TriStripFaceList)
                {
                    foreach (var triStrip in face.StripData)
                    {
                        int v1 = triStrip.vertexList[0];
                        int v2 = triStrip.vertexList[1];
                        // Each step past the first two vertices of a strip emits one triangle. On
                        // odd steps the last two corners are swapped so every triangle of the
                        // strip keeps the same winding.
                        for (int i = 2; i < triStrip.vertexList.Count; i++)
                        {
                            int v3 = triStrip.vertexList[i];
                            if (i % 2 == 1)
                            {
                                lineToWrite = "f " +
                                    (originalPartMesh.Vertex2PositionMap[v1] + 1).ToString() + " " +
                                    (originalPartMesh.Vertex2PositionMap[v3] + 1).ToString() + " " +
                                    (originalPartMesh.Vertex2PositionMap[v2] + 1).ToString();
                            }
                            else
                            {
                                lineToWrite = "f " +
                                    (originalPartMesh.Vertex2PositionMap[v1] + 1).ToString() + " " +
                                    (originalPartMesh.Vertex2PositionMap[v2] + 1).ToString() + " " +
                                    (originalPartMesh.Vertex2PositionMap[v3] + 1).ToString();
                            }

                            bytesToWrite = Encoding.UTF8.GetBytes(lineToWrite + "\n");
                            fileStream.Write(bytesToWrite, 0, bytesToWrite.Length);

                            // Advances the first two vertex indices by one, which follows the
                            // strip when its vertex indices are consecutive, as in the strips
                            // BuildPendingPartMeshFromFaceVerts creates.
                            v1 += 1;
                            v2 += 1;
                        }
                    }
                }

                fileStream.Close();
            }
        }

        /// <summary>
        /// Runs only when the file has more than one group. The file name is the group index
        /// left-padded with zeros to the digit count of the group total: with 120 groups, index 7
        /// becomes "007.obj" and index 45 becomes "045.obj".
        /// </summary>
        private void writeGroupToChildFile(String objChildPathDirectory, int groupI, ObjGroup group, IPartMesh originalPartMesh)
        {
            if (this.groupList.Count > 1)
            {
                // this is the name of the file constucted
                int insertZero = this.groupList.Count.ToString().Length - groupI.ToString().Length;
                string insertZeroStr = "";
                for (int i = 0; i < insertZero; ++i)
                {
                    insertZeroStr = insertZeroStr + "0";
                }
                string objChildFilename = insertZeroStr + (groupI).ToString() + ".obj";

                DirectoryInfo objChildPath;
                if (Directory.Exists(objChildPathDirectory))
                {
                    objChildPath = new DirectoryInfo(objChildPathDirectory);

                }
                else
                {
                    objChildPath = Directory.CreateDirectory(objChildPathDirectory);

                }
                string fullOutputFile = Path.Combine(objChildPathDirectory, objChildFilename);
                WriteGroupToFile(fullOutputFile, (PartMesh)originalPartMesh, group);
            }
        }

        /// <summary>
        /// For each group, in the order of the "g" lines, the unwelded mesh is copied first so it
        /// can serve as the fallback input if healing throws. Welding runs only for a positive
        /// threshold; then either healing or, when healing is off, splitting by the break angle.
        /// When neither applies, the welded mesh is attached unchanged.
        /// </summary>
        private void SetPartMeshes()
        {
            if (this.isPendingPartMesh && this.currentGroup != null)
            {
                this.BuildPendingPartMeshFromFaceVerts(this.currentGroup);
                this.isPendingPartMesh = false;
            }

            var controls = new MeshControls { MeshGeneration = EMeshGeneration.Facets };  // this is what triggers face build
            string key = controls.MakeProcessKey(1e10);
            double weldThreshold = -1.0;
            if (this.objOptions.weldVerticesThresholdInMm > 0.0)
            {
                // The option is in millimeters and the mesh is in meters, so 0.5 mm becomes
                // 0.0005. The value -1 marks welding as off.
                weldThreshold = this.objOptions.weldVerticesThresholdInMm * 0.001;
            }

            for (int groupI = 0; groupI < this.groupList.Count; ++groupI)
            {
                var group = this.groupList[groupI];
                bool isAssured = true;
                if (group.mesh == null)
                {
                    // A group with no faces gets an empty mesh so the part still receives a mesh
                    // and a bounding box.
                    group.mesh = new PartMesh();
                }
                IPartMesh originalPartMesh = group.mesh.Copy();
                if (weldThreshold > 0.0)
                {
                    group.mesh = group.mesh.WeldVertices(weldThreshold);
                }
                PartMesh pmesh = (PartMesh)group.mesh;
                if (this.objOptions.bodyHealingOption.Equals(true) && pmesh != null)
                {
                    try
                    {
                        bool fillLoops = true;
                        pmesh.HealMesh(this.objOptions.fillRemainingLoops, fillLoops, this.objOptions.generateFaceColors, this.objOptions.faceBreakAngleInDegrees, out isAssured);
                    }
                    catch (Exception ex)
                    {
                        this.reportLog.AddLogLine("Triangulation Failed: " + ex.Message + 
                            " -- disabled Body Healing option for this group: " + groupI.ToString() + 
                            " group/part name: " + group.name);

                        // The fallback rebuilds faces from the mesh as read, before welding, and
                        // the failure is recorded in the import report rather than ending the
                        // import.
                        FaceMesh fmesh = new FaceMesh(originalPartMesh, this.objOptions.faceBreakAngleInDegrees);
                        group.mesh = fmesh.BuildFaceMesh();
                        group.mesh = ObjReader.ShareFaceNormals(group.mesh);

                        group.mesh.PartMeshType = PartMeshType.FaceVertexMesh;
                        if (this.debugHealing && !string.IsNullOrEmpty(this.objChildPathDirectory))
                        {
                            this.writeGroupToChildFile(this.objChildPathDirectory, groupI, group, originalPartMesh);
                        }
                    }
                }
                else if (this.objOptions.faceBreakAngleInDegrees > 0.0)
                {
                    FaceMesh fmesh = new FaceMesh(group.mesh, this.objOptions.faceBreakAngleInDegrees);
                    group.mesh = fmesh.BuildFaceMesh();
                    group.mesh = ObjReader.ShareFaceNormals(group.mesh);
                }
                // isAssured comes from HealMesh when healing ran and stays true otherwise.
                group.cadPart.SetMesh(key, group.mesh, controls, 0, isAssured, 0);
                group.cadPart.BBox = group.mesh.GetBBox();
                group.cadPart.BuildVizSignatures();
            }
        }

        /// <summary>
        /// Averages normals only within each face: every vertex of a face that shares a position
        /// gets the normalized sum of the normals of all those vertices. Positions on a boundary
        /// between two faces keep a separate normal per face, so edges between faces stay sharp.
        /// For two triangles meeting at a position with normals (0,0,1) and (1,0,0), both get about
        /// (0.707, 0, 0.707).
        /// </summary>
        public static IPartMesh ShareFaceNormals(IPartMesh faceMesh)
        {
            var headMesh = faceMesh.Copy();

            foreach (var face in headMesh.TriStripFaceList)
            {
                // find verts indices of same face that are unique, and build map from unique position to verts
                var uniquePosToVertMap = new Dictionary<int, List<int>>();
                foreach (var triStrip in face.StripData)
                {
                    foreach (var index in triStrip.vertexList)
                    {
                        int uniquePosIndex = headMesh.Vertex2PositionMap[index];
                        if (!uniquePosToVertMap.ContainsKey(uniquePosIndex))
                        {
                            uniquePosToVertMap.Add(uniquePosIndex, new List<int>());
                        }
                        uniquePosToVertMap[uniquePosIndex].Add(index);
                    }
                }

                // add up the normals of the faces adjacent to each vertex
                Dictionary<int, Coords3f> smoothNormalForUniquePos = new Dictionary<int, Coords3f>();
                // All sums for a face are finished before any normal is overwritten in the next
                // loop, so each sum uses the normals as they were on entry.
                foreach (var triStrip in face.StripData)
                {
                    foreach (var index in triStrip.vertexList)
                    {
                        int uniquePosIndex = headMesh.Vertex2PositionMap[index];
                        int normalIndex = headMesh.Vertex2NormalMap[index];
                        Coords3f normal = headMesh.NormalList[normalIndex];
                        if (!smoothNormalForUniquePos.ContainsKey(uniquePosIndex))
                        {
                            smoothNormalForUniquePos.Add(uniquePosIndex, new Coords3f());
                        }
                        smoothNormalForUniquePos[uniquePosIndex] = Vector3f.Plus(smoothNormalForUniquePos[uniquePosIndex], normal);
                    }
                }

                // normalize the sum of the normals
                foreach (var triStrip in face.StripData)
                {
                    foreach (var index in triStrip.vertexList)
                    {
                        int uniquePosIndex = headMesh.Vertex2PositionMap[index];
                        int normalIndex = headMesh.Vertex2NormalMap[index];
                        headMesh.NormalList[normalIndex] = Vector3f.Normalize(smoothNormalForUniquePos[uniquePosIndex]);
                    }
                }

            }
            // merge the resulting parts
            headMesh.MergeFaceIndices();
            return headMesh;
        }


        /// <summary>
        /// Dispatches on the line prefix; lines with no matching prefix, such as comments, "vn" and
        /// "vt", are ignored. An exception thrown here ends the whole read in ReadFile.
        /// </summary>
        private void ReadData(string readLine)
        {
            if (readLine.StartsWith("v ", StringComparison.InvariantCulture) || readLine.StartsWith("v\t", StringComparison.InvariantCulture))
            {
                // A vertex line after faces ends the current batch of triangles, which is built
                // into the group now. The batch's indices are rebased against the group's current
                // position count, so it must be built before more batches are queued.
                if (this.isPendingPartMesh && this.currentGroup != null)
                {
                    this.BuildPendingPartMeshFromFaceVerts(this.currentGroup);
                    this.isPendingPartMesh = false;
                }
                Coords3f coords = this.Coords3fFromVertex(readLine);
                this.vertexList.Add(coords);
            }
            else if (readLine.StartsWith("g", StringComparison.InvariantCulture))
            {
                // Takes everything after the first two characters as the name, so "g wheel" gives
                // "wheel". Each "g" line creates a new part, even when the name repeats.
                var groupName = readLine.Substring(2);

                // whenever a new group is encountered, end the group.
                // this assumes the last element in the group was the faces
                // and building the mesh at that point will work.
                if (this.currentGroup != null)
                {
                    if (this.isPendingPartMesh)
                    {
                        this.BuildPendingPartMeshFromFaceVerts(this.currentGroup);
                        this.isPendingPartMesh = false;
                    }
                    else if (this.currentGroup.mesh == null || this.currentGroup.mesh.FaceCount <= 0)
                    {
                        this.reportLog.AddLogLine("Empty group/part: " + this.currentGroup.name + " encountered during ReadFile");
                    }

                    this.currentGroup = null;
                }

                this.currentGroup = this.CreateNewGroup(groupName);
                this.groupList.Add(this.currentGroup);
            }
            else if (readLine.StartsWith("usemtl", StringComparison.InvariantCulture))
            {
                // A "usemtl" line naming an unknown material that is not in "Color:" form throws,
                // which ends the read. This includes a material whose "mtllib" line comes later in
                // the file.
                this.AddColorToGroup(this.currentGroup, readLine);
            }
            else if (readLine.StartsWith("f", StringComparison.InvariantCulture))
            {
                // Faces before the first group line have no part to go to and are dropped.
                if (this.currentGroup == null)
                {
                    return;
                }

                this.AddFaceToGroup(this.currentGroup, readLine);
            }
            else if (readLine.StartsWith("mtllib ", StringComparison.InvariantCulture))
            {
                // The library is read as soon as its line is met, so its materials are available
                // only to "usemtl" lines that follow it.
                var mtllibName = readLine.Substring(7);
                IOutputArgs outArgs = this.ReadMaterialFile(mtllibName);

                // log failure
                if (!outArgs.Success)
                {
                    this.reportLog.AddLogLine("Cannot read material file. " + outArgs.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Only the position index before the first slash is kept, and it becomes 0-based: "f 1/2/3
        /// 4/5/6 7/8/9" gives 0, 3, 6. Each index must parse as an integer, or the read ends.
        /// </summary>
        private void AddFaceToGroup(ObjGroup currentGroup, string readLine)
        {
            if (!readLine.StartsWith("f", StringComparison.InvariantCulture))
            {
                throw new ArgumentException("AddFaceToGroup " + readLine);
            }

            var faceParts = readLine.Substring(2).Trim().TrimEnd().Split(new char[] { ' ', '\t' });
            var indicesList = new List<int>(3);
            foreach (var facePart in faceParts)
            {
                indicesList.Add(Convert.ToInt32(facePart.Split('/')[0], CultureInfo.InvariantCulture) - 1);
            }

            var triangleList = ObjReader.FanToTriangles(indicesList);

            foreach (var triangle in triangleList)
            {
                this.AddPolygonToPendingFaceVerts(currentGroup, triangle);
            }
        }

        /// <summary>
        /// Returns Int32.MaxValue for an empty list.
        /// </summary>
        private static int SmallestVertIndex(List<int> vertIndices)
        {
            var index = Int32.MaxValue;
            foreach (int vertIndex in vertIndices)
            {
                if (index > vertIndex)
                {
                    index = vertIndex;
                }
            }
            return index;
        }

        /// <summary>
        /// Splits a polygon into a fan around its first corner: n corners give n-2 triangles, so a
        /// quad [0,1,2,3] gives [0,1,2] and [0,2,3]. Fewer than three corners give no triangles.
        /// </summary>
        private static List<List<int>> FanToTriangles(List<int> indices)
        {
            var triangleList = new List<List<int>>();

            for (int i = 1; i < indices.Count - 1; i++)
            {
                var vertFan = new List<int>();
                vertFan.Add(indices[0]);
                vertFan.Add(indices[i]);
                vertFan.Add(indices[i + 1]);
                triangleList.Add(vertFan);
			}

            return triangleList;
        }

        /// <summary>
        /// Cosine of the angle at corner index between the edges to the next two corners. For
        /// (0,0,0), (1,0,0), (0,1,0) the dot product is 0, so the cosine is 0, a right angle.
        /// </summary>
        private float CalculateCos(List<int> vertIndices, int index)
        {
			Coords3f v1 = Vector3f.Minus(this.vertexList[vertIndices[1 + index]], this.vertexList[vertIndices[index]]);
            Coords3f v2 = Vector3f.Minus(this.vertexList[vertIndices[2 + index]], this.vertexList[vertIndices[index]]);
            return Vector3f.Dot(v1, v2) / (Vector3f.Length(v1) * Vector3f.Length(v2));
        }

        /// <summary>
        /// Over each run of three consecutive corners, keeps the cross product at the corner whose
        /// angle is closest to 90 degrees, the smallest absolute cosine, and negates it for odd
        /// starting positions. For the triangles FanToTriangles makes, only the first corner is
        /// checked. A zero-length edge gives a NaN cosine that never compares smaller, so if every
        /// run is degenerate the zero vector is returned.
        /// </summary>
        private Coords3f FindNormal(List<int> vertIndices)
        {
            Coords3f normal = new Coords3f(0.0f, 0.0f, 0.0f);
            float minAbsCos = 1.001f;
            int flipCount = 0;
            for (int i = 0; i < vertIndices.Count - 2; i++)
            {
                Coords3f v1 = Vector3f.Minus(this.vertexList[vertIndices[i + 1]], this.vertexList[vertIndices[i]]);
                Coords3f v2 = Vector3f.Minus(this.vertexList[vertIndices[i + 2]], this.vertexList[vertIndices[i]]);
                float cos = this.CalculateCos(vertIndices, i);
                if (Math.Abs(cos) < Math.Abs(minAbsCos))
                {
                    normal = Vector3f.Normalize(Vector3f.Cross(v1, v2));
                    if (flipCount % 2 == 1)
                    {
                        normal = Vector3f.Scale(normal, -1);
                    }

                    minAbsCos = cos;
                }

                flipCount += 1;
            }

            return normal;
        }

        /// <summary>
        /// faceVertList is cleared only when no batch is pending, so triangles from consecutive
        /// face lines collect into one batch. The group's mesh and its single face are created on
        /// the first triangle, taking the group color at that moment, so a "usemtl" after the
        /// group's first face does not recolor it.
        /// </summary>
        private void AddPolygonToPendingFaceVerts(ObjGroup group, List<int> vertIndices)
        {
			if (!this.isPendingPartMesh)
            {
                this.faceVertList.Clear();
            }

			if (group.mesh == null)
			{
                group.mesh = new PartMesh();
                group.mesh.PartMeshType = PartMeshType.FaceVertexMesh;
                TriStripFace face = new TriStripFace();                 // create a face, and all vertices are in the same face
                // Each group mesh gets the next id from this counter, so face ids are distinct
                // across the groups of one reader.
                face.FacePid = this.currentFacePid++;
                face.HasColorAttribute = true;
                face.Color = new Color4f(group.color.R, group.color.G, group.color.B, group.color.A);
                group.mesh.AddFace(face);
			}

            this.isPendingPartMesh = true;
            this.faceVertList.Add(vertIndices);
		}

        /// <summary>
        /// Rebases the batch so its smallest referenced vertex lands at the end of the group's
        /// position list. With 4 positions already present and a batch using file vertices 10 to
        /// 13, vertex 10 goes to position 4 and vertex 13 to position 7. Positions in that range
        /// that no triangle uses stay as default coordinates.
        /// </summary>
        private void BuildPendingPartMeshFromFaceVerts(ObjGroup group)
        {
            int minVertIndex = this.FindSmallestFaceVert();
            int positionOffset = group.mesh.PositionList.Count;
            int vertIndexOffset = group.mesh.Vertex2PositionMap.Count;
            foreach (var vertIndices in this.faceVertList)
            {
                TriStrip triStrip = new TriStrip();

                Coords3f normal = this.FindNormal(vertIndices);
                // Every corner gets its own vertex entry and its own copy of the triangle normal,
                // while Vertex2PositionMap lets corners share a position. Each strip therefore
                // holds three consecutive vertex indices, which ShareFaceNormals later averages
                // per position.
                foreach (int ind in vertIndices)
                {
					int index = ind - minVertIndex + positionOffset;
					while (index >= group.mesh.PositionList.Count)
					{
                        group.mesh.PositionList.Add(new Coords3f());
					}
                    group.mesh.PositionList[index] = this.vertexList[ind];
                    group.mesh.Vertex2PositionMap.Add(index);

                    triStrip.vertexList.Add(vertIndexOffset);
                    group.mesh.NormalList.Add(normal);
                    group.mesh.Vertex2NormalMap.Add(vertIndexOffset);
                    vertIndexOffset++;
                }

                // All triangles of a group go into the one face created in
                // AddPolygonToPendingFaceVerts.
                group.mesh.TriStripFaceList.First().StripData.Add(triStrip);
            }
        }

        /// <summary>
        /// Returns Int32.MaxValue when nothing is queued.
        /// </summary>
        private int FindSmallestFaceVert()
        {
            var index = Int32.MaxValue;
            foreach (var vertIndices in this.faceVertList)
            {
                int ind = SmallestVertIndex(vertIndices);
                if (index > ind)
                {
                    index = ind;
                }
            }

            return index;
        }

        /// <summary>
        /// A known material name takes its diffuse color, alpha included. The "Color:R:G:B" form is
        /// read as 0 to 255 integers, so "usemtl Color:255:0:0:255" gives red. Only the first three
        /// values are used. With no current group, a known or "Color:" material changes nothing.
        /// </summary>
        private void AddColorToGroup(ObjGroup currentGroup, string readLine)
        {
            if (!readLine.StartsWith("usemtl ", StringComparison.InvariantCulture))
            {
                throw new ArgumentException("usemtl");
            }

            string colorString = readLine.Substring(7);
            if (this.materialDictionary.ContainsKey(colorString))
            {
                if (currentGroup != null)
                {
                    currentGroup.color = this.materialDictionary[colorString].diffuseColor;
                }
                return;
            }
            else if (colorString.StartsWith("Color:", StringComparison.InvariantCulture))
            {
                var vars = readLine.Substring(7).Substring(6).Split(':');
                var c = new Color4f(Convert.ToInt32(vars[0]) / 255f, Convert.ToInt32(vars[1]) / 255f, Convert.ToInt32(vars[2]) / 255f);
                if (currentGroup != null)
                {
                    currentGroup.color = c;
                    return;
                }
            }
            else
            {
                throw new ArgumentException("Unrecognized color/material: " + readLine);
            }
        }

        /// <summary>
        /// Creates the group's part and places it under the top-level assembly through its own
        /// instance. Both are stamped with the import action id.
        /// </summary>
        private ObjGroup CreateNewGroup(string groupName)
        {
            ObjGroup obj = new ObjGroup();
            obj.name = groupName;
            obj.cadPart = this.cadDocument.GetProduct().CreateCadPart();
            obj.cadPart.Name = obj.name;
            obj.cadPart.ResetPublishedName(string.Copy(obj.name));
            obj.cadPart.ActionId = this.importActionId;

            var instance = this.cadDocument.GetProduct().CreateCadInstance();
            instance.ReferencedEntity = obj.cadPart;
            instance.Name = obj.name;
            instance.ResetPublishedName(string.Copy(obj.name));
            instance.SetTransform(new Matrix4x4());
            instance.ActionId = this.importActionId;

            this.topLevelAssembly.AddInstance(instance);
            return obj;
        }

        /// <summary>
        /// Requires exactly the "v" token and three numbers separated by single spaces or tabs, so
        /// a fourth weight value or doubled separators throw. Coordinates are scaled into meters:
        /// with a factor of 0.0254, "v 10 0 0" becomes (0.254, 0, 0).
        /// </summary>
        public Coords3f Coords3fFromVertex(string inString)
        {
            var array = inString.Split(new char[] { ' ', '\t' });
            if (array.Length != 4 || array[0] != "v")
            {
                throw new ArgumentException("Expected 'v' and 3 floats was: " + inString);
            }

            Coords3f result = default(Coords3f);
            result.x = (float)Convert.ToDouble(array[1], CultureInfo.InvariantCulture);
            result.y = (float)Convert.ToDouble(array[2], CultureInfo.InvariantCulture);
            result.z = (float)Convert.ToDouble(array[3], CultureInfo.InvariantCulture);

            result = Vector3f.Scale(result, this.objFileUnitsToMeters);
            return result;
        }

        private int currentFacePid = 555;

        /// <summary>
        /// Set once, when the reader is created, from whether a marker file exists at a fixed local
        /// path. When true, meshes whose healing throws are dumped as separate OBJ files.
        /// </summary>
        private bool debugHealing = File.Exists(@"C:\temp\debug_triangulation.txt");
        /// <summary>
        /// Every vertex of the file in read order, already in meters. Face indices, after the
        /// change to 0-based, point into this list.
        /// </summary>
        private List<Coords3f> vertexList;
        /// <summary>
        /// Groups in the order of their "g" lines. The list position is the index used in log
        /// messages and child file names.
        /// </summary>
        private List<ObjGroup> groupList;

        private ICadDocument cadDocument;
        private int importActionId;
        private ObjGroup currentGroup;

        private ImportExportReport reportLog;
        private ICadAssembly topLevelAssembly;
        private string objFilePath;
        private string objChildPathDirectory;

        private ObjFormatOptions objOptions;
        private float objFileUnitsToMeters = 1.0f;

        /// <summary>
        /// True from the first triangle of a batch until the batch is built. It tells ReadData and
        /// SetPartMeshes that faceVertList holds triangles not yet in the current group's mesh.
        /// </summary>
        private bool isPendingPartMesh;
        /// <summary>
        /// Triangles, as three 0-based file vertex indices each, waiting to be built into the
        /// current group.
        /// </summary>
        private List<List<int>> faceVertList;

        private ObjMaterial currentMaterial;
        /// <summary>
        /// Materials by their "newmtl" name, filled from every material library read so far.
        /// </summary>
        private Dictionary<string, ObjMaterial> materialDictionary;
    }

    /// <summary>
    /// One "g" section of the file. color stays at its default until a "usemtl" line sets it, mesh
    /// stays null until the group's first face, and cadPart is created with the group.
    /// </summary>
    public class ObjGroup
    {
        public string name;
        public Color4f color;
        public IPartMesh mesh;
        public ICadPart cadPart;
    }

    /// <summary>Material for Obj File</summary>
    public class ObjMaterial
    {
        /// <summary>Name of the material</summary>
        public string name;

        /// <summary>diffuse color</summary>
        public Color4f diffuseColor;

        /// <summary>transparency</summary>
        public float transparency;
    }
}
