/*
 * Reads a car folder, picks its main .kn5 model and parses it: embedded textures, then materials,
 * then a node tree flattened into meshes with world-space positions, normals and UVs. Meshes are
 * grouped by diffuse texture into candidate paintable parts, and heuristic scores rank them.
 * LeerCocheKN5 must run first, because every generator works on a PiezaPintableKN5 taken from its
 * Piezas list. The generators then rasterize that part's triangles into square BGRA bitmaps of
 * side tamano: a UV wireframe, a flat colour template, procedural liveries and a wear overlay. A
 * separate path sorts triangles into car zones on a 256-cell grid and reduces each zone to a
 * placed, oriented rectangle. Most generators share two rules: a triangle's UVs are shifted by the
 * floor of their mean, and triangles whose UV spread exceeds a threshold are skipped.
 */
using Pfim;
using Pfimage = Pfim.Pfim;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace DashboardSimRacing
{
    /// <summary>
    /// Stateless helpers: every method works only on its arguments and static readonly data, so
    /// calls can run in any order once a part has been loaded.
    /// </summary>
    public static class EditorSkinsKN5
    {
        /// <summary>
        /// Returns the full path of the model to edit, or null when the folder is missing or holds
        /// no usable .kn5. An explicit LOD_0 entry in data/lods.ini wins; otherwise a name-based
        /// score chooses among the top-level .kn5 files.
        /// </summary>
        public static string BuscarKN5Principal(string carpetaCoche)
        {
            // Null, blank or missing folders end here, before any file access.
            if (string.IsNullOrWhiteSpace(carpetaCoche) || !Directory.Exists(carpetaCoche)) return null;
            string iniPath = Path.Combine(carpetaCoche, "data", "lods.ini");
            if (File.Exists(iniPath))
            {
                try
                {
                    // Takes the first FILE key that appears after the [LOD_0] header,
                    // case-insensitively. The value stops at a line break or at a ';', so a
                    // trailing ini comment is not taken into the file name.
                    Match m = Regex.Match(File.ReadAllText(iniPath), @"\[LOD_0\][\s\S]*?FILE\s*=\s*([^\r\n;]+)", RegexOptions.IgnoreCase);
                    // The value is treated as relative to the car folder and is used only if that
                    // file exists; otherwise the method falls through to scanning.
                    if (m.Success) { string pIni = Path.Combine(carpetaCoche, m.Groups[1].Value.Trim()); if (File.Exists(pIni)) return pIni; }
                }
                catch { }
            }
            // Only the folder's own top level is searched. Names containing collider, driver or
            // crew are excluded before scoring.
            var candidatos = Directory.GetFiles(carpetaCoche, "*.kn5").Select(f => new FileInfo(f)).Where(f => { var n = f.Name.ToLowerInvariant(); return !n.Contains("collider") && !n.Contains("driver") && !n.Contains("crew"); }).ToList();
            if (candidatos.Count == 0) return null;
            // Scoring: lower-LOD markers give −100, cockpit gives −40, and lod_a or lod0 gives
            // +50; ties go to the larger file. For example, car_lod_a.kn5 scores 50, car.kn5
            // scores 0 and car_cockpit_hr.kn5 scores −40, so the lod_a file is returned.
            return candidatos.OrderByDescending(f => { var n = f.Name.ToLowerInvariant(); int s = 0; if (n.Contains("lod_b")||n.Contains("lod_c")||n.Contains("lod_d")||n.Contains("lod1")||n.Contains("lod2")||n.Contains("lod3")) s -= 100; if(n.Contains("cockpit")) s -= 40; if(n.Contains("lod_a")||n.Contains("lod0")) s += 50; return s; }).ThenByDescending(f => f.Length).First().FullName;
        }

        /// <summary>
        /// Builds a case-insensitive set of bare file names found in up to 25 subfolders of skins.
        /// Textures with those names get a body-score bonus in LeerCocheKN5.
        /// </summary>
        private static HashSet<string> RecogerNombresArchivosEnSkins(string carpetaCoche)
        {
            var lista = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string carpetaSkins = Path.Combine(carpetaCoche, "skins");
            if (!Directory.Exists(carpetaSkins)) return lista;
            // Any I/O error stops the scan quietly; names gathered before the error are still
            // returned.
            try { foreach (var dir in Directory.GetDirectories(carpetaSkins).Take(25)) { foreach (var file in Directory.GetFiles(dir)) lista.Add(Path.GetFileName(file)); } } catch { }
            return lista;
        }

        /// <summary>
        /// Loads and parses the chosen model into a ResultadoKN5. Failures inside the parsing block
        /// come back as MensajeError instead of propagating. Exito is true only when at least one
        /// paintable part with triangles was found.
        /// </summary>
        public static ResultadoKN5 LeerCocheKN5(string carpetaCoche)
        {
            var res = new ResultadoKN5();
            string archivoKN5 = BuscarKN5Principal(carpetaCoche);
            if (string.IsNullOrEmpty(archivoKN5)) { res.MensajeError = "No se encontró archivo .kn5 en la carpeta del coche."; return res; }
            res.RutaArchivoKN5 = archivoKN5;
            // The skins name set is gathered once here and then looked up for every mesh's diffuse
            // texture.
            var archivosEnSkins = RecogerNombresArchivosEnSkins(carpetaCoche);

            try
            {
                // The whole model is read into memory so the reader can seek freely and check
                // sizes against the remaining length. Files under 16 bytes are rejected.
                byte[] buffer = File.ReadAllBytes(archivoKN5);
                if (buffer.Length < 16) { res.MensajeError = "Archivo .kn5 vacío o dañado."; return res; }

                using (var ms = new MemoryStream(buffer, false))
                using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8))
                {
                    // The first six bytes must equal a fixed ASCII signature. Any other value is
                    // reported as an encrypted model through EstaEncriptado, and nothing further
                    // is parsed.
                    string magic = Encoding.ASCII.GetString(br.ReadBytes(6));
                    if (magic != "sc6969") { res.EstaEncriptado = true; res.MensajeError = "El modelo .kn5 está encriptado por su autor."; return res; }

                    // From version 6 onward an extra 32-bit header field follows the version; it
                    // is read and discarded so that the texture count lines up.
                    int version = br.ReadInt32();
                    if (version >= 6) br.ReadInt32();

                    // Counts outside 0–5000 throw InvalidDataException, which the outer catch
                    // turns into MensajeError.
                    int numTextures = br.ReadInt32();
                    if (numTextures < 0 || numTextures > 5000) throw new InvalidDataException("Conteo de texturas inválido.");
                    var texturasEmbebidas = new Dictionary<string, TexturaInterna>(StringComparer.OrdinalIgnoreCase);
                    for (int t = 0; t < numTextures; t++)
                    {
                        int tipoTx = br.ReadInt32();
                        string nombreTx = LeerTextoKN5(br);
                        int sizeTx = br.ReadInt32();
                        // Each texture's declared byte size must fit in what is left of the
                        // stream, so a corrupt size cannot trigger a huge allocation or read past
                        // the end.
                        if (sizeTx < 0 || sizeTx > ms.Length - ms.Position) throw new InvalidDataException("Tamaño de textura inválido.");
                        byte[] bytesTx = br.ReadBytes(sizeTx);
                        // Only records with a non-zero type and a non-blank name are kept. A later
                        // record with the same name replaces the earlier one. The raw bytes go to
                        // the public result, and the local copy also stores quick width and height
                        // values for scoring.
                        if (tipoTx != 0 && !string.IsNullOrWhiteSpace(nombreTx)) { res.TexturasEmbebidas[nombreTx] = bytesTx; ObtenerDimensionesRapidas(bytesTx, out int a, out int h); texturasEmbebidas[nombreTx] = new TexturaInterna { Nombre=nombreTx, Datos=bytesTx, Ancho=a, Alto=h }; }
                    }

                    // Materials are stored in file order. A mesh's MaterialId is an index into
                    // this list.
                    int numMats = br.ReadInt32();
                    if (numMats < 0 || numMats > 5000) throw new InvalidDataException("Conteo de materiales inválido.");
                    var materiales = new List<MaterialInterno>(numMats);
                    for (int mi = 0; mi < numMats; mi++)
                    {
                        string matName = LeerTextoKN5(br); string shader = LeerTextoKN5(br);
                        byte useAlpha = br.ReadByte(); byte flags = br.ReadByte();
                        // From version 5 onward the depth-mode field is skipped. Each shader
                        // property that follows is then skipped as a name plus a fixed 40-byte payload.
                        if (version >= 5) br.ReadInt32();
                        { int numProps = br.ReadInt32(); for (int p = 0; p < numProps; p++) { LeerTextoKN5(br); ms.Position += 40; } }
                        // Each sampler entry is a slot name, a 32-bit value that is ignored, and a
                        // texture name.
                        int numSamples = br.ReadInt32();
                        string texDifusa = null, texAlt = null;
                        for (int s = 0; s < numSamples; s++)
                        {
                            string slot = LeerTextoKN5(br); br.ReadInt32(); string texName = LeerTextoKN5(br);
                            // The first non-blank texture in any slot is kept as a fallback for
                            // materials that have no txDiffuse slot. If txDiffuse appears more
                            // than once, the last one wins.
                            if (texAlt == null && !string.IsNullOrWhiteSpace(texName)) texAlt = texName;
                            if (slot.Equals("txDiffuse", StringComparison.OrdinalIgnoreCase)) texDifusa = texName;
                        }
                        // TexturaDifusa ends up null only when no sampler names a texture at all.
                        materiales.Add(new MaterialInterno { Nombre = matName, Shader = shader, TexturaDifusa = texDifusa ?? texAlt });
                    }

                    var todasLasMallas = new List<MallaInterna>(256);
                    // Errors during the node walk are swallowed on purpose. Meshes added before
                    // the failure stay in the list, so a model with a malformed tail still yields
                    // its earlier geometry.
                    try { LeerNodoRecursivo(br, todasLasMallas, Matrix3D.Identity, true); } catch { }

                    var dictPiezas = new Dictionary<string, PiezaPintableKN5>(StringComparer.OrdinalIgnoreCase);
                    foreach (var mesh in todasLasMallas)
                    {
                        // Meshes whose MaterialId falls outside the material list are dropped.
                        // They do not appear in TodasLasMallas3D either.
                        if (mesh.MaterialId >= 0 && mesh.MaterialId < materiales.Count)
                        {
                            var mat = materiales[mesh.MaterialId];
                            // The same MallaUVKN5 instance is shared between TodasLasMallas3D and
                            // the part it joins, and its arrays are the ones the reader filled.
                            var uvMesh = new MallaUVKN5 { Nombre = mesh.Nombre ?? "", NombreMaterial = mat.Nombre ?? "", NombreTextura = mat.TexturaDifusa ?? "", Shader = mat.Shader ?? "", EsVisible = mesh.EsVisible, EsTransparente = mesh.EsTransparente, UVs = mesh.UVs, Posiciones3D = mesh.Posiciones3D, Normales3D = mesh.Normales3D, Indices = mesh.Indices };
                            res.TodasLasMallas3D.Add(uvMesh);
                            if (!string.IsNullOrWhiteSpace(mat.TexturaDifusa))
                            {
                                bool vieneDeSkins = archivosEnSkins.Contains(mat.TexturaDifusa);
                                // The first mesh using a texture creates the part. Width and
                                // height come from the embedded texture, or stay 0 when the
                                // texture is not embedded.
                                if (!dictPiezas.TryGetValue(mat.TexturaDifusa, out var pieza)) { texturasEmbebidas.TryGetValue(mat.TexturaDifusa, out var tx); pieza = new PiezaPintableKN5 { NombreTextura = mat.TexturaDifusa, ShaderPrincipal = mat.Shader ?? "", Ancho = tx?.Ancho ?? 0, Alto = tx?.Alto ?? 0, BytesTexturaEmbebida = tx?.Datos, PuntuacionCarroceria = CalcularPuntuacionCarroceria(mat.TexturaDifusa, mat.Nombre, mat.Shader, tx?.Ancho ?? 0, tx?.Alto ?? 0, vieneDeSkins) }; dictPiezas[mat.TexturaDifusa] = pieza; }
                                else { int p2 = CalcularPuntuacionCarroceria(mat.TexturaDifusa, mat.Nombre, mat.Shader, pieza.Ancho, pieza.Alto, vieneDeSkins); if (p2 > pieza.PuntuacionCarroceria) { pieza.PuntuacionCarroceria = p2; pieza.ShaderPrincipal = mat.Shader ?? pieza.ShaderPrincipal; } }
                                // Triangles are counted as index count divided by 3, using integer
                                // division.
                                pieza.Mallas.Add(uvMesh); pieza.TotalTriangulos += mesh.Indices.Length / 3;
                            }
                        }
                    }
                    foreach(var p in dictPiezas.Values)
                    {
                        // Dense geometry suggests a body shell: more than 4000 triangles adds 40,
                        // and more than 1000 adds 20.
                        if (p.TotalTriangulos > 4000) p.PuntuacionCarroceria += 40; else if (p.TotalTriangulos > 1000) p.PuntuacionCarroceria += 20;
                        // Computed after grouping, because the check needs the part's total
                        // triangle count and all of its meshes.
                        p.UVDanadoOProtegido = DetectarUVProtegido(p);
                        string btx = p.Ancho > 0 && p.Alto > 0 ? $" ({p.Ancho}×{p.Alto})" : "";
                        p.NombreMostrado = p.NombreTextura + btx;
                    }
                    // Ranking uses score first, then triangle count, then pixel area, so Piezas[0]
                    // is the best body candidate.
                    res.Piezas = dictPiezas.Values.Where(p => p.TotalTriangulos > 0).OrderByDescending(p => p.PuntuacionCarroceria).ThenByDescending(p => p.TotalTriangulos).ThenByDescending(p => p.Ancho * p.Alto).ToList();
                    // Exito is true only when at least one ranked part exists.
                    res.Exito = res.Piezas.Count > 0;
                }
            }
            catch (Exception ex) { res.MensajeError = ex.Message; }
            return res;
        }

        /// <summary>
        /// Flags parts whose UV triangles are mostly scattered or broken, so callers can skip zone
        /// and livery generation for them. Parts with fewer than 3000 triangles are never flagged.
        /// </summary>
        private static bool DetectarUVProtegido(PiezaPintableKN5 pieza)
        {
            if (pieza == null || pieza.TotalTriangulos < 3000) return false;
            // Sampling keeps roughly 2500 triangles. For example, 10000 triangles gives a step of
            // 4, so every 4th triangle is checked.
            int paso = Math.Max(1, pieza.TotalTriangulos / 2500);
            int total = 0, muestreados = 0, raros = 0;

            foreach (var mesh in pieza.Mallas)
            {
                var uvs = mesh.UVs;
                var idx = mesh.Indices;
                if (uvs == null || idx == null) continue;
                int numUvs = uvs.Length / 2;

                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    total++;
                    if (total % paso != 0) continue;
                    int a = idx[i], b = idx[i + 1], c = idx[i + 2];
                    // Triangles with out-of-range indices are skipped before muestreados is
                    // incremented, so they do not affect the ratio.
                    if (a >= numUvs || b >= numUvs || c >= numUvs) continue;
                    double su0 = uvs[a * 2], sv0 = uvs[a * 2 + 1];
                    double su1 = uvs[b * 2], sv1 = uvs[b * 2 + 1];
                    double su2 = uvs[c * 2], sv2 = uvs[c * 2 + 1];
                    muestreados++;
                    // A NaN in any coordinate counts the triangle as odd.
                    if (double.IsNaN(su0) || double.IsNaN(sv0) || double.IsNaN(su1) || double.IsNaN(sv1) || double.IsNaN(su2) || double.IsNaN(sv2)) { raros++; continue; }
                    double span = Math.Max(Math.Abs(su0 - su1), Math.Max(Math.Abs(su1 - su2), Math.Abs(su2 - su0)));
                    double spanV = Math.Max(Math.Abs(sv0 - sv1), Math.Max(Math.Abs(sv1 - sv2), Math.Abs(sv2 - sv0)));
                    // A triangle is odd when its U or V spread exceeds 0.18 of the texture. Unlike
                    // the generators, this check does not shift wrapped UVs first.
                    if (span > 0.18 || spanV > 0.18) raros++;
                }
            }
            // Both conditions must hold: more than 50 triangles sampled and more than a quarter of
            // them odd. For example, 700 odd out of 2500 is 28%, so the part is flagged.
            return muestreados > 50 && ((double)raros / muestreados) > 0.25;
        }

        /// <summary>
        /// Walks the node tree depth-first in file order, appending mesh nodes to mallas. A node is
        /// effectively active only if it and all of its ancestors are active.
        /// </summary>
        private static void LeerNodoRecursivo(BinaryReader br, List<MallaInterna> mallas, Matrix3D matrizPadre, bool padreActivo)
        {
            if (br.BaseStream.Position >= br.BaseStream.Length) return;
            // Every node starts with its class, name, child count and active flag. Class-specific
            // data comes next and is followed directly by the children.
            int nodeClass = br.ReadInt32(); string nodeName = LeerTextoKN5(br); int childCount = br.ReadInt32(); bool activeNode = br.ReadByte() != 0;
            bool activoEfectivo = padreActivo && activeNode;
            Matrix3D matrizGlobal = matrizPadre;

            // Class 1 carries a local 4×4 matrix. Multiplying local × parent in WPF's row-vector
            // convention applies the local transform first, then the parent's.
            if (nodeClass == 1) { var localMat = LeerMatrizKN5(br); matrizGlobal = Matrix3D.Multiply(localMat, matrizPadre); }
            else if (nodeClass == 2)
            {
                // Class 2 is a static mesh. Of the three flag bytes, the first is ignored, the
                // second is visibility and the third is transparency.
                br.ReadByte(); bool visibleNode = br.ReadByte() != 0; bool transparente = br.ReadByte() != 0;
                // Vertex records are 44 bytes each, and the count is capped at 2,000,000. A short
                // read near the end of the data makes vertex extraction throw, which ends the
                // walk.
                int vertexCount = br.ReadInt32(); if (vertexCount < 0 || vertexCount > 2000000) throw new InvalidDataException(); byte[] vData = br.ReadBytes(vertexCount * 44);
                float[] pos3D = new float[vertexCount * 3], norm3D = new float[vertexCount * 3], uvs = new float[vertexCount * 2];
                ExtraerVerticesBloque(vData, vertexCount, 44, matrizGlobal, pos3D, norm3D, uvs);
                int indexCount = br.ReadInt32(); if (indexCount < 0 || indexCount > 6000000) throw new InvalidDataException(); ushort[] indices = new ushort[indexCount]; byte[] iData = br.ReadBytes(indexCount * 2);
                // Indices are 16-bit, copied byte-for-byte into the ushort array. After the
                // material id come a flags word, two floats and 16 skipped bytes, and then the
                // opaque byte.
                Buffer.BlockCopy(iData, 0, indices, 0, iData.Length); int materialId = br.ReadInt32(); uint flagsHex = br.ReadUInt32(); br.ReadSingle(); br.ReadSingle(); br.BaseStream.Position += 16; bool isOpaque = br.ReadByte() != 0;
                // Meshes with no vertices or no full triangle are not recorded, but their children
                // are still read in the loop below.
                if (vertexCount > 0 && indexCount >= 3) mallas.Add(new MallaInterna { Nombre = nodeName, MaterialId = materialId, EsVisible = activoEfectivo && visibleNode && isOpaque, EsTransparente = transparente, UVs = uvs, Posiciones3D = pos3D, Normales3D = norm3D, Indices = indices });
            }
            else if (nodeClass == 3)
            {
                // Class 3 is a skinned mesh. It has the same three flag bytes, followed by its own
                // property list.
                br.ReadByte(); bool visibleNode = br.ReadByte() != 0; bool transparente = br.ReadByte() != 0;
                {
                    int numProps = br.ReadInt32();
                    for (int p = 0; p < numProps; p++)
                    {
                        LeerTextoKN5(br);
                        // Each property here is a name plus a fixed 64-byte payload.
                        br.BaseStream.Position += 64;
                    }
                }
                // Skinned vertices are 76 bytes. Only their first 32 bytes, in the same layout as
                // the 44-byte record, are used.
                int vertexCount = br.ReadInt32(); if (vertexCount < 0 || vertexCount > 2000000) throw new InvalidDataException(); byte[] vData = br.ReadBytes(vertexCount * 76);
                float[] pos3D = new float[vertexCount * 3], norm3D = new float[vertexCount * 3], uvs = new float[vertexCount * 2];
                ExtraerVerticesBloque(vData, vertexCount, 76, matrizGlobal, pos3D, norm3D, uvs);
                int indexCount = br.ReadInt32(); if (indexCount < 0 || indexCount > 6000000) throw new InvalidDataException(); ushort[] indices = new ushort[indexCount]; byte[] iData = br.ReadBytes(indexCount * 2);
                Buffer.BlockCopy(iData, 0, indices, 0, iData.Length); int materialId = br.ReadInt32(); br.ReadInt32();
                // Peeks at the next 32-bit value without consuming it. If the value is not a node
                // class from 1 to 3, the reader skips 8 more bytes before reading children. The
                // check runs only when at least 8 bytes remain.
                if (br.BaseStream.Position + 8 <= br.BaseStream.Length) { long pp = br.BaseStream.Position; int check = br.ReadInt32(); br.BaseStream.Position = pp; if (check < 1 || check > 3) br.BaseStream.Position += 8; }
                // Skinned meshes use active and visible only; they have no opaque byte.
                if (vertexCount > 0 && indexCount >= 3) mallas.Add(new MallaInterna { Nombre = nodeName, MaterialId = materialId, EsVisible = activoEfectivo && visibleNode, EsTransparente = transparente, UVs = uvs, Posiciones3D = pos3D, Normales3D = norm3D, Indices = indices });
            }

            // Children inherit this node's matrix. For mesh nodes that is the unchanged parent
            // matrix, and for class 1 it is the combined one.
            for (int i = 0; i < childCount; i++) LeerNodoRecursivo(br, mallas, matrizGlobal, activoEfectivo);
        }

        /// <summary>
        /// Reads 16 floats in row-major order into M11…M44. The fourth row therefore fills OffsetX,
        /// OffsetY, OffsetZ and M44.
        /// </summary>
        private static Matrix3D LeerMatrizKN5(BinaryReader br)
        {
            float m00 = br.ReadSingle(), m01 = br.ReadSingle(), m02 = br.ReadSingle(), m03 = br.ReadSingle(); float m10 = br.ReadSingle(), m11 = br.ReadSingle(), m12 = br.ReadSingle(), m13 = br.ReadSingle(); float m20 = br.ReadSingle(), m21 = br.ReadSingle(), m22 = br.ReadSingle(), m23 = br.ReadSingle(); float m30 = br.ReadSingle(), m31 = br.ReadSingle(), m32 = br.ReadSingle(), m33 = br.ReadSingle();
            return new Matrix3D(m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);
        }

        /// <summary>
        /// Copies position (bytes 0–11), normal (12–23) and UV (24–31) from each vertex record,
        /// whatever the stride. Positions and normals are transformed into world space; UVs are
        /// copied as they are.
        /// </summary>
        private static void ExtraerVerticesBloque(byte[] raw, int numVertices, int strideBytes, Matrix3D mat, float[] pos3D, float[] norm3D, float[] uvs)
        {
            // An identity matrix takes a fast path that copies positions and normals unchanged.
            bool identidad = mat.IsIdentity;
            double m11 = mat.M11,m12=mat.M12,m13=mat.M13, m21=mat.M21,m22=mat.M22,m23=mat.M23, m31=mat.M31,m32=mat.M32,m33=mat.M33;
            double ox=mat.OffsetX, oy=mat.OffsetY, oz=mat.OffsetZ;

            for (int i = 0; i < numVertices; i++)
            {
                int b = i * strideBytes;
                float lx = BitConverter.ToSingle(raw, b), ly = BitConverter.ToSingle(raw, b + 4), lz = BitConverter.ToSingle(raw, b + 8);
                float nx = BitConverter.ToSingle(raw, b + 12), ny = BitConverter.ToSingle(raw, b + 16), nz = BitConverter.ToSingle(raw, b + 20);
                float u = BitConverter.ToSingle(raw, b + 24), v = BitConverter.ToSingle(raw, b + 28);

                int s3 = i * 3;
                if (identidad) {
                    pos3D[s3]=lx; pos3D[s3+1]=ly; pos3D[s3+2]=lz;
                    norm3D[s3]=nx; norm3D[s3+1]=ny; norm3D[s3+2]=nz;
                } else {
                    // Row-vector affine transform: x·M11 + y·M21 + z·M31 + OffsetX, and likewise
                    // for Y and Z. The matrix's fourth column is not used.
                    pos3D[s3] = (float)(lx * m11 + ly * m21 + lz * m31 + ox);
                    pos3D[s3 + 1] = (float)(lx * m12 + ly * m22 + lz * m32 + oy);
                    pos3D[s3 + 2] = (float)(lx * m13 + ly * m23 + lz * m33 + oz);
                    // Normals go through the same 3×3 block without translation and are then
                    // renormalized. A normal whose transformed length is 0.000001 or less is
                    // stored unnormalized.
                    double nxx = nx * m11 + ny * m21 + nz * m31, nyy = nx * m12 + ny * m22 + nz * m32, nzz = nx * m13 + ny * m23 + nz * m33;
                    double len = Math.Sqrt(nxx * nxx + nyy * nyy + nzz * nzz);
                    if (len > 0.000001) { nxx /= len; nyy /= len; nzz /= len; }
                    norm3D[s3] = (float)nxx; norm3D[s3 + 1] = (float)nyy; norm3D[s3 + 2] = (float)nzz;
                }
                // UVs are stored as raw floats. Values outside 0–1 are handled later by the
                // per-triangle floor shift in the generators.
                int s2 = i * 2; uvs[s2] = u; uvs[s2 + 1] = v;
            }
        }

        /// <summary>
        /// Length-prefixed UTF-8 string. A length of zero or less returns an empty string without
        /// reading anything more, and a length over 4096 throws so that a corrupt prefix fails
        /// fast.
        /// </summary>
        private static string LeerTextoKN5(BinaryReader br)
        {
            int len = br.ReadInt32(); if (len <= 0) return ""; if (len > 4096) throw new InvalidDataException("Longitud de texto inválida en .kn5.");
            return Encoding.UTF8.GetString(br.ReadBytes(len));
        }

        /// <summary>
        /// Reads image size from the header alone, without decoding. Formats other than DDS and
        /// PNG, and buffers under 24 bytes, give 0×0.
        /// </summary>
        private static void ObtenerDimensionesRapidas(byte[] datos, out int ancho, out int alto)
        {
            ancho = 0; alto = 0;
            if (datos == null || datos.Length < 24) return;
            // DDS header: height is a little-endian int at offset 12 and width at offset 16.
            if (datos[0] == (byte)'D' && datos[1] == (byte)'D' && datos[2] == (byte)'S' && datos[3] == (byte)' ') { alto = BitConverter.ToInt32(datos, 12); ancho = BitConverter.ToInt32(datos, 16); return; }
            // First four bytes of the PNG signature. The IHDR chunk stores width at bytes 16–19
            // and height at 20–23, both big-endian.
            if (datos[0] == 137 && datos[1] == 80 && datos[2] == 78 && datos[3] == 71) { ancho = (datos[16] << 24) | (datos[17] << 16) | (datos[18] << 8) | datos[19]; alto = (datos[20] << 24) | (datos[21] << 16) | (datos[22] << 8) | datos[23]; }
        }

        /// <summary>
        /// Heuristic score for how likely a texture is the car's paintable body. Higher is better,
        /// and LeerCocheKN5 adds triangle-count bonuses afterwards.
        /// </summary>
        private static int CalcularPuntuacionCarroceria(string textura, string material, string shader, int ancho, int alto, bool enCarpetaSkins)
        {
            string tex = (textura ?? "").ToLowerInvariant(); string mat = (material ?? "").ToLowerInvariant(); string shd = (shader ?? "").ToLowerInvariant();
            string[] tT = tex.Split(new[] { '_', '-', '.', ' ' }, StringSplitOptions.RemoveEmptyEntries); string[] tM = mat.Split(new[] { '_', '-', '.', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Two shader families count as body shaders. For them, the small-texture penalty below
            // does not apply.
            int puntuacion = 0; bool esUnSoloUVMayor = shd.Contains("multimap_damage_dirt") || shd.Contains("carpaint");
            if (shd.Contains("multimap_damage_dirt")) puntuacion += 160; else if (shd.Contains("carpaint")) puntuacion += 150; else if (shd.Contains("multimap")) puntuacion += 60;
            // A body keyword in the texture or material name adds 110. For example, a texture
            // named car_paint_base.dds on a shader containing multimap_damage_dirt gets 160 + 110
            // = 270 before size and skins bonuses.
            if (new[] { "body", "skin", "carpaint", "paint", "livery", "chassis", "exterior", "ext_body", "ext_paint" }.Any(k => tex.Contains(k) || mat.Contains(k))) puntuacion += 110;
            var tokensNegativos = new[] { "int", "rim", "rims", "disc", "seat", "seats", "tyre", "tire", "tires", "tyres", "dash", "crew", "logo", "nm" };
            var subNegativos = new[] { "interior", "cockpit", "carpet", "leather", "alcantara", "fabric", "steering", "gauge", "clock", "pedal", "shift", "harness", "rollcage", "wheel", "brake", "caliper", "rotor", "muffler", "exhaust", "engine", "underbody", "glass", "window", "windshield", "wiper", "mirror", "driver", "helmet", "glove", "suit", "plate", "license", "headlight", "taillight", "lamp", "lens", "metal_detail", "detail", "carbon", "grille", "grill", "mesh", "shadow", "ambient", "decal", "badge", "emblem", "sticker", "chrome", "plastic", "rubber", "screw", "bolt" };
            // Short keywords such as int or rim match only whole tokens split on _ - . and space,
            // so int does not hit inside paint. Longer keywords match anywhere as substrings.
            bool hay = tT.Any(t => tokensNegativos.Contains(t)) || subNegativos.Any(k => tex.Contains(k)); bool hay_mat = tM.Any(t => tokensNegativos.Contains(t)) || subNegativos.Any(k => mat.Contains(k));
            if (hay) puntuacion -= 180; if (hay_mat) puntuacion -= 90;
            // The skins-folder bonus applies only when the texture name itself has no negative
            // hit.
            if (enCarpetaSkins && !hay) puntuacion += 95;
            int maxTam = Math.Max(ancho, alto);
            // The larger side decides the size bonus: 2048 or more adds 70, 1024 or more adds 45.
            // A side from 17 to 512 subtracts 45, except for the two body shader families.
            if (maxTam >= 2048) puntuacion += 70; else if (maxTam >= 1024) puntuacion += 45; else if (maxTam > 16 && maxTam <= 512 && !esUnSoloUVMayor) puntuacion -= 45;
            return puntuacion;
        }

        /// <summary>
        /// Turns a Pfim DDS image into a frozen WPF bitmap. Compressed data is decompressed first,
        /// and 16-bit formats without a matching WPF layout are expanded to 32-bit BGRA.
        /// </summary>
        public static BitmapSource ConvertirPfimABitmap(IImage image)
        {
            // Decompression must happen before Format and Data are read, so that the switch sees
            // the unpacked layout.
            if (image.Compressed) image.Decompress();
            switch (image.Format)
            {
                case ImageFormat.Rgba32: return CrearCongelado(image.Width, image.Height, PixelFormats.Bgra32, image.Data, image.Stride);
                case ImageFormat.Rgb24: return CrearCongelado(image.Width, image.Height, PixelFormats.Bgr24, image.Data, image.Stride);
                case ImageFormat.R5g5b5: return CrearCongelado(image.Width, image.Height, PixelFormats.Bgr555, image.Data, image.Stride);
                case ImageFormat.R5g6b5: return CrearCongelado(image.Width, image.Height, PixelFormats.Bgr565, image.Data, image.Stride);
                case ImageFormat.Rgb8: return CrearCongelado(image.Width, image.Height, PixelFormats.Gray8, image.Data, image.Stride);
                case ImageFormat.R5g5b5a1:
                {
                    var d = new byte[image.Width * image.Height * 4];
                    // 1-5-5-5 pixels: each 5-bit channel is scaled by 255/31 (31→255, 16→131), and
                    // bit 15 becomes alpha 0 or 255. The lowest five bits land in the first byte,
                    // which is the blue slot of Bgra32.
                    for (int y = 0; y < image.Height; y++) { int sI = y * image.Stride, dI = y * image.Width * 4; for (int x = 0; x < image.Width; x++) { int sp = sI + x * 2; ushort px = (ushort)(image.Data[sp] | (image.Data[sp + 1] << 8)); int dp = dI + x * 4; d[dp] = (byte)((px & 0x1F) * 255 / 31); d[dp+1] = (byte)(((px >> 5) & 0x1F) * 255 / 31); d[dp+2] = (byte)(((px >> 10) & 0x1F) * 255 / 31); d[dp+3] = (byte)((px & 0x8000) != 0 ? 255 : 0); } }
                    return CrearCongelado(image.Width, image.Height, PixelFormats.Bgra32, d, image.Width * 4);
                }
                case ImageFormat.Rgba16:
                {
                    var d = new byte[image.Width * image.Height * 4];
                    // 4-4-4-4 pixels: each nibble is multiplied by 17 (15→255, 8→136), from the
                    // low nibble into the blue slot up to the high nibble into alpha.
                    for (int y = 0; y < image.Height; y++) { int sI = y * image.Stride, dI = y * image.Width * 4; for (int x = 0; x < image.Width; x++) { int sp = sI + x * 2; ushort px = (ushort)(image.Data[sp] | (image.Data[sp + 1] << 8)); int dp = dI + x * 4; d[dp] = (byte)((px & 0xF) * 17); d[dp+1] = (byte)(((px >> 4) & 0xF) * 17); d[dp+2] = (byte)(((px >> 8) & 0xF) * 17); d[dp+3] = (byte)(((px >> 12) & 0xF) * 17); } }
                    return CrearCongelado(image.Width, image.Height, PixelFormats.Bgra32, d, image.Width * 4);
                }
                // Any other Pfim format throws NotSupportedException to the caller.
                default: throw new NotSupportedException($"Formato DDS no soportado: {image.Format}");
            }
        }

        /// <summary>
        /// Every bitmap is created at 96 dpi and frozen. A frozen bitmap cannot change and can be
        /// passed between threads.
        /// </summary>
        private static BitmapSource CrearCongelado(int w, int h, PixelFormat formato, byte[] datos, int stride)
        {
            var bmp = BitmapSource.Create(w, h, 96, 96, formato, null, datos, stride);
            bmp.Freeze(); return bmp;
        }

        public static BitmapSource DecodificarTexturaBytes(byte[] datos)
        {
            return DecodificarTexturaBytes(datos, false);
        }

        /// <summary>
        /// Decodes DDS through Pfim and any other format through WPF's decoder. Buffers under 16
        /// bytes return null, and decoding errors are not caught here.
        /// </summary>
        public static BitmapSource DecodificarTexturaBytes(byte[] datos, bool forzarOpaco)
        {
            if (datos == null || datos.Length < 16) return null;
            BitmapSource fuente;
            if (datos[0] == 'D' && datos[1] == 'D' && datos[2] == 'S' && datos[3] == ' ')
            {
                // The memory stream can be disposed right away because the conversion copies the
                // pixel data into a new bitmap.
                using (var ms = new MemoryStream(datos)) using (var dds = Pfimage.FromStream(ms)) fuente = ConvertirPfimABitmap(dds);
            }
            else
            {
                // OnLoad makes BitmapImage read the whole stream during EndInit, so disposing the
                // stream afterwards is allowed.
                using (var ms = new MemoryStream(datos)) { var bi = new BitmapImage(); bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = ms; bi.EndInit(); bi.Freeze(); fuente = bi; }
            }
            // forzarOpaco converts to Bgr32, which drops alpha. Images already in Bgr32 or Bgr24
            // are returned unchanged.
            if (forzarOpaco && fuente != null && fuente.Format != PixelFormats.Bgr32 && fuente.Format != PixelFormats.Bgr24)
            {
                var fc = new FormatConvertedBitmap(fuente, PixelFormats.Bgr32, null, 0);
                fc.Freeze();
                return fc;
            }
            return fuente;
        }

        /// <summary>
        /// Draws the part's UV layout as a transparent wireframe of side tamano. Edges shared by
        /// two triangles are drawn faintly and edges used once, the island outlines, are drawn
        /// strongly. Returns null for parts without meshes.
        /// </summary>
        public static BitmapSource GenerarMapaUV(PiezaPintableKN5 pieza, int tamano, System.Windows.Media.Color colorLinea, int grosor = 2)
        {
            if (pieza == null || pieza.Mallas == null || pieza.Mallas.Count == 0) return null;
            var discontinuidades = new List<double>(4096);
            // The first pass samples about 2000 triangles to learn how large a typical triangle is
            // in UV space.
            int paso = Math.Max(1, pieza.TotalTriangulos / 2000);
            int contador = 0;

            foreach (var it in pieza.Mallas)
            {
                var uvs = it.UVs; var idx = it.Indices;
                if (uvs == null || idx == null) continue;
                int numUvs = uvs.Length / 2;
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    contador++;
                    if (contador % paso != 0) continue;
                    int a = idx[i], bb = idx[i + 1], c = idx[i + 2];
                    if (a >= numUvs || bb >= numUvs || c >= numUvs) continue;
                    double span = Math.Max(Math.Abs(uvs[a * 2] - uvs[bb * 2]), Math.Max(Math.Abs(uvs[bb * 2] - uvs[c * 2]), Math.Abs(uvs[c * 2] - uvs[a * 2])));
                    double spanV = Math.Max(Math.Abs(uvs[a * 2 + 1] - uvs[bb * 2 + 1]), Math.Max(Math.Abs(uvs[bb * 2 + 1] - uvs[c * 2 + 1]), Math.Abs(uvs[c * 2 + 1] - uvs[a * 2 + 1])));
                    double mx = Math.Max(span, spanV);
                    // Only spreads between 0.0001 and 0.5 are collected, so degenerate and
                    // wrapping triangles do not skew the median.
                    if (!double.IsNaN(mx) && mx > 0.0001 && mx < 0.5) discontinuidades.Add(mx);
                }
            }
            double umbral = 0.22;
            // With 20 or fewer samples, the fixed threshold of 0.22 is used.
            if (discontinuidades.Count > 20)
            {
                discontinuidades.Sort();
                double mediana = discontinuidades[discontinuidades.Count / 2];
                // The threshold is a multiple of the median spread. For example, a median of 0.015
                // on 12000 triangles gives clamp(0.18, 0.12, 0.24) = 0.18. Dense meshes use a
                // lower multiple and range.
                umbral = pieza.TotalTriangulos > 30000 ? Math.Clamp(mediana * 9, 0.06, 0.14) : Math.Clamp(mediana * 12, 0.12, 0.24);
            }

            // Keys are packed pixel pairs and values count how many triangles share that drawn
            // edge. The initial capacity is bounded between 1024 and 350000.
            var aristas = new Dictionary<ulong, int>(Math.Clamp(pieza.TotalTriangulos * 2, 1024, 350000));
            foreach (var it in pieza.Mallas)
            {
                var uvs = it.UVs; var idx = it.Indices;
                if (uvs == null || idx == null) continue;
                int numUvs = uvs.Length / 2;
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    int a = idx[i], b = idx[i + 1], c = idx[i + 2];
                    if (a >= numUvs || b >= numUvs || c >= numUvs) continue;
                    double u0 = uvs[a * 2], v0 = uvs[a * 2 + 1], u1 = uvs[b * 2], v1 = uvs[b * 2 + 1], u2 = uvs[c * 2], v2 = uvs[c * 2 + 1];
                    if (double.IsNaN(u0) || double.IsNaN(v0) || double.IsNaN(u1) || double.IsNaN(v1) || double.IsNaN(u2) || double.IsNaN(v2)) continue;

                    // Subtracting the floor of the mean UV moves tiled copies back into 0–1. For
                    // example, UVs around 1.3 become around 0.3.
                    double ox = Math.Floor((u0 + u1 + u2) / 3.0), oy = Math.Floor((v0 + v1 + v2) / 3.0);
                    u0 -= ox; u1 -= ox; u2 -= ox; v0 -= oy; v1 -= oy; v2 -= oy;
                    // Triangles wider than the threshold in U or V are taken as seams or wrap
                    // errors and are not drawn.
                    if (Math.Abs(u0 - u1) > umbral || Math.Abs(u1 - u2) > umbral || Math.Abs(u2 - u0) > umbral || Math.Abs(v0 - v1) > umbral || Math.Abs(v1 - v2) > umbral || Math.Abs(v2 - v0) > umbral) continue;

                    // Rounding to the same pixel grid lets both neighbouring triangles produce the
                    // same edge key. The 12-bit packing in RegistrarArista requires tamano to be
                    // at most 4096.
                    int x0 = Math.Clamp((int)Math.Round(u0 * (tamano - 1)), 0, tamano - 1), y0 = Math.Clamp((int)Math.Round(v0 * (tamano - 1)), 0, tamano - 1);
                    int x1 = Math.Clamp((int)Math.Round(u1 * (tamano - 1)), 0, tamano - 1), y1 = Math.Clamp((int)Math.Round(v1 * (tamano - 1)), 0, tamano - 1);
                    int x2 = Math.Clamp((int)Math.Round(u2 * (tamano - 1)), 0, tamano - 1), y2 = Math.Clamp((int)Math.Round(v2 * (tamano - 1)), 0, tamano - 1);
                    RegistrarArista(aristas, x0, y0, x1, y1); RegistrarArista(aristas, x1, y1, x2, y2); RegistrarArista(aristas, x2, y2, x0, y0);
                }
            }

            int stride = tamano * 4;
            byte[] buf = new byte[tamano * stride];
            byte rL = colorLinea.R, gL = colorLinea.G, bL = colorLinea.B;
            // Interior edges fade as density grows: alpha 32 above 45000 triangles, 55 above
            // 18000, and 110 otherwise.
            byte alphaInt = pieza.TotalTriangulos > 45000 ? (byte)32 : pieza.TotalTriangulos > 18000 ? (byte)55 : (byte)110;
            byte alphaBorde = 245;
            // Interior edges are drawn first. Because pixels keep the highest alpha, outline
            // pixels drawn afterwards replace them where the two meet.
            foreach (var kv in aristas) { if (kv.Value >= 2) { DesempaquetarArista(kv.Key, out int ax, out int ay, out int bx, out int by); DibujarLineaBresenham(buf, tamano, stride, ax, ay, bx, by, rL, gL, bL, alphaInt, false); } }
            bool doble = grosor >= 2;
            // Outline edges use alpha 245 and, when grosor is 2 or more, a second pixel to the
            // right and below.
            foreach (var kv in aristas) { if (kv.Value == 1) { DesempaquetarArista(kv.Key, out int ax, out int ay, out int bx, out int by); DibujarLineaBresenham(buf, tamano, stride, ax, ay, bx, by, rL, gL, bL, alphaBorde, doble); } }
            var bmp = BitmapSource.Create(tamano, tamano, 96, 96, PixelFormats.Bgra32, null, buf, stride);
            bmp.Freeze(); return bmp;
        }

        /// <summary>
        /// Counts one pixel edge in order-independent form, so A→B and B→A share a key. Zero-length
        /// edges are ignored.
        /// </summary>
        private static void RegistrarArista(Dictionary<ulong, int> dict, int x0, int y0, int x1, int y1)
        {
            if (x0 == x1 && y0 == y1) return;
            uint pA = (uint)((y0 << 12) | x0), pB = (uint)((y1 << 12) | x1);
            // The smaller packed point goes in the upper 24 bits and the larger in the lower 24
            // bits, forming a 48-bit key.
            ulong key = pA < pB ? ((ulong)pA << 24) | pB : ((ulong)pB << 24) | pA;
            if (dict.TryGetValue(key, out int cnt)) dict[key] = cnt + 1; else dict[key] = 1;
        }

        /// <summary>
        /// Reverses RegistrarArista: two 24-bit points, each with x in the low 12 bits and y in the
        /// high 12.
        /// </summary>
        private static void DesempaquetarArista(ulong key, out int x0, out int y0, out int x1, out int y1)
        {
            uint a = (uint)(key >> 24), b = (uint)(key & 0xFFFFFF);
            x0 = (int)(a & 0xFFF); y0 = (int)((a >>> 12) & 0xFFF); x1 = (int)(b & 0xFFF); y1 = (int)((b >>> 12) & 0xFFF);
        }

        /// <summary>
        /// Integer Bresenham line, both endpoints included. When doble is true, it also writes the
        /// pixel to the right and the one below each step.
        /// </summary>
        private static void DibujarLineaBresenham(byte[] buf, int tam, int stride, int x0, int y0, int x1, int y1, byte r, byte g, byte b, byte a, bool doble)
        {
            int dx = Math.Abs(x1 - x0), dy = Math.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
            int err = dx - dy;
            while (true)
            {
                EscribirPixelMaxAlpha(buf, tam, stride, x0, y0, r, g, b, a);
                if (doble) { EscribirPixelMaxAlpha(buf, tam, stride, x0 + 1, y0, r, g, b, a); EscribirPixelMaxAlpha(buf, tam, stride, x0, y0 + 1, r, g, b, a); }
                if (x0 == x1 && y0 == y1) break;
                // The error term decides whether to step in x, in y or in both, so every step
                // moves at most one pixel on each axis.
                int e2 = err * 2; if (e2 > -dy) { err -= dy; x0 += sx; } if (e2 < dx) { err += dx; y0 += sy; }
            }
        }

        /// <summary>
        /// Clips to the bitmap, then writes BGRA only if the new alpha is at least the stored one,
        /// so fainter strokes never cover stronger ones.
        /// </summary>
        private static void EscribirPixelMaxAlpha(byte[] buf, int tam, int stride, int x, int y, byte r, byte g, byte b, byte a)
        {
            if (x < 0 || x >= tam || y < 0 || y >= tam) return;
            int p = (y * stride) + (x * 4);
            if (a >= buf[p + 3]) { buf[p] = b; buf[p + 1] = g; buf[p + 2] = r; buf[p + 3] = a; }
        }

        /// <summary>
        /// Same template as GenerarPlantillaColor, with a near-white body colour of 248,248,248.
        /// </summary>
        public static BitmapSource GenerarPlantillaBlanca(PiezaPintableKN5 pieza, int tamano)
        {
            return GenerarPlantillaColor(pieza, tamano, System.Windows.Media.Color.FromRgb(248, 248, 248));
        }

        /// <summary>
        /// Paints an opaque template: a fixed dark background with every accepted UV triangle
        /// filled in the body colour. Unlike the 3D generators, it does not filter on visibility.
        /// </summary>
        public static BitmapSource GenerarPlantillaColor(PiezaPintableKN5 pieza, int tamano, System.Windows.Media.Color colorCarroceria)
        {
            if (pieza == null || pieza.Mallas == null || pieza.Mallas.Count == 0) return null;
            int stride = tamano * 4;
            byte[] buf = new byte[tamano * stride];
            // The constants are in BGRA byte order, so the background is R=22, G=30, B=46.
            const byte FONDO_B = 46, FONDO_G = 30, FONDO_R = 22;
            for (int i = 0; i < buf.Length; i += 4) { buf[i] = FONDO_B; buf[i+1] = FONDO_G; buf[i+2] = FONDO_R; buf[i+3] = 255; }
            // Fixed seam threshold instead of the median-based one used for the wireframe: 0.12
            // for dense parts, 0.22 otherwise.
            double umbral = pieza.TotalTriangulos > 30000 ? 0.12 : 0.22;
            byte fillR = colorCarroceria.R, fillG = colorCarroceria.G, fillB = colorCarroceria.B;
            foreach (var mesh in pieza.Mallas)
            {
                var uvs = mesh.UVs; var idx = mesh.Indices;
                if (uvs == null || idx == null) continue;
                int numUvs = uvs.Length / 2;
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    int a = idx[i], b = idx[i + 1], c = idx[i + 2];
                    if (a >= numUvs || b >= numUvs || c >= numUvs) continue;
                    double su0 = uvs[a * 2], sv0 = uvs[a * 2 + 1], su1 = uvs[b * 2], sv1 = uvs[b * 2 + 1], su2 = uvs[c * 2], sv2 = uvs[c * 2 + 1];
                    if (double.IsNaN(su0) || double.IsNaN(sv0) || double.IsNaN(su1) || double.IsNaN(sv1) || double.IsNaN(su2) || double.IsNaN(sv2)) continue;
                    double ox = Math.Floor((su0 + su1 + su2) / 3.0), oy = Math.Floor((sv0 + sv1 + sv2) / 3.0);
                    su0 -= ox; su1 -= ox; su2 -= ox; sv0 -= oy; sv1 -= oy; sv2 -= oy;
                    if (Math.Abs(su0 - su1) > umbral || Math.Abs(su1 - su2) > umbral || Math.Abs(su2 - su0) > umbral || Math.Abs(sv0 - sv1) > umbral || Math.Abs(sv1 - sv2) > umbral || Math.Abs(sv2 - sv0) > umbral) continue;
                    double ax = su0 * (tamano - 1), ay = sv0 * (tamano - 1), bx = su1 * (tamano - 1), by = sv1 * (tamano - 1), cx = su2 * (tamano - 1), cy = sv2 * (tamano - 1);
                    RellenarTrianguloColor(buf, tamano, stride, ax, ay, bx, by, cx, cy, fillR, fillG, fillB);
                }
            }
            var bmp = BitmapSource.Create(tamano, tamano, 96, 96, PixelFormats.Bgra32, null, buf, stride);
            bmp.Freeze(); return bmp;
        }

        /// <summary>
        /// Edge-function rasterizer that tests pixel centres inside the triangle's clamped bounding
        /// box. Pixels exactly on an edge are filled.
        /// </summary>
        private static void RellenarTrianguloColor(byte[] buf, int tam, int stride, double x0, double y0, double x1, double y1, double x2, double y2, byte r, byte g, byte b)
        {
            double area = (x1 - x0) * (y2 - y0) - (y1 - y0) * (x2 - x0);
            if (Math.Abs(area) < 0.01) return;
            // Triangles under 0.01 px² of doubled area are skipped. Negative winding is flipped by
            // swapping vertices 1 and 2, so all three edge values are non-negative inside.
            if (area < 0) { double tx=x1; x1=x2; x2=tx; double ty=y1; y1=y2; y2=ty; }
            int minX = Math.Clamp((int)Math.Floor(Math.Min(x0, Math.Min(x1, x2))), 0, tam - 1), maxX = Math.Clamp((int)Math.Ceiling(Math.Max(x0, Math.Max(x1, x2))), 0, tam - 1);
            int minY = Math.Clamp((int)Math.Floor(Math.Min(y0, Math.Min(y1, y2))), 0, tam - 1), maxY = Math.Clamp((int)Math.Ceiling(Math.Max(y0, Math.Max(y1, y2))), 0, tam - 1);
            for (int yy = minY; yy <= maxY; yy++)
            {
                int rowI = yy * stride; double py = yy + 0.5;
                for (int xx = minX; xx <= maxX; xx++)
                {
                    double px = xx + 0.5;
                    // Each e value is a cross product of an edge with the vector to the pixel
                    // centre. All three are non-negative only inside or on the triangle.
                    double e0 = (x1 - x0) * (py - y0) - (y1 - y0) * (px - x0), e1 = (x2 - x1) * (py - y1) - (y2 - y1) * (px - x1), e2 = (x0 - x2) * (py - y2) - (y0 - y2) * (px - x2);
                    if (e0 >= 0 && e1 >= 0 && e2 >= 0) { int p = rowI + xx * 4; buf[p] = b; buf[p + 1] = g; buf[p + 2] = r; buf[p + 3] = 255; }
                }
            }
        }

        /// <summary>
        /// From texture-space right and down directions, gives the rotation of the right vector and
        /// whether a horizontal flip is needed. With y pointing down, a positive cross product
        /// means down is clockwise from right. Right (1,0) and down (0,1) give 0° with no flip;
        /// right (0,1) and down (1,0) give a flip with rotation atan2(−1,0) = −90°.
        /// </summary>
        public static void CalcularTransformacion(double rx, double ry, double dx, double dy, out double rotacionDeg, out bool voltearH)
        {
            double crossZ = rx * dy - ry * dx;
            if (crossZ >= 0) { voltearH = false; rotacionDeg = Math.Atan2(ry, rx) * 180.0 / Math.PI; }
            else { voltearH = true; rotacionDeg = Math.Atan2(-ry, -rx) * 180.0 / Math.PI; }
        }

        /// <summary>
        /// Embedded texture bytes with header-read size, used only while loading.
        /// </summary>
        private class TexturaInterna
        {
            public string Nombre;
            public byte[] Datos;
            public int Ancho;
            public int Alto;
        }

        /// <summary>
        /// Material data kept for grouping: name, shader and the chosen diffuse texture.
        /// </summary>
        private class MaterialInterno
        {
            public string Nombre;
            public string Shader;
            public string TexturaDifusa;
        }

        /// <summary>
        /// One parsed mesh. Positions and normals are in world space with 3 floats per vertex, UVs
        /// have 2 per vertex, and indices are 16-bit, so one mesh addresses at most 65536 vertices.
        /// </summary>
        private class MallaInterna
        {
            public string Nombre;
            public int MaterialId;
            public bool EsVisible;
            public bool EsTransparente;
            public float[] UVs;
            public float[] Posiciones3D;
            public float[] Normales3D;
            public ushort[] Indices;
        }

        /// <summary>
        /// One detected zone, in pixels of a texture of side tamano. Centro and Ancho/AltoUV
        /// describe the largest rectangle that fits inside the zone. The Total fields cover the
        /// 3rd–97th percentile extent of the whole area. The Dir fields are unit texture vectors
        /// for the car's right and down, and PxPerMeter is the average texture pixels per world
        /// unit.
        /// </summary>
        public class ZonaUVDetectada
        {
            public ZonaCocheUV Zona { get; set; }
            public double CentroX { get; set; }
            public double CentroY { get; set; }
            public double AnchoUV { get; set; }
            public double AltoUV { get; set; }
            public double TotalCentroX { get; set; }
            public double TotalCentroY { get; set; }
            public double TotalAnchoUV { get; set; }
            public double TotalAltoUV { get; set; }
            public double PxPerMeter { get; set; } = 420;
            public double DirRightX { get; set; } = 1;
            public double DirRightY { get; set; }
            public double DirDownX { get; set; }
            public double DirDownY { get; set; } = 1;
            public double Rotacion { get; set; }
            public bool VoltearH { get; set; }
            public double AreaTotal { get; set; }
        }

        /// <summary>
        /// Twelve zones. AnalizarZonasCoche3D keeps one accumulation grid for each.
        /// </summary>
        public enum ZonaCocheUV { Capo, Techo, Frontal, Trasera, LateralIzq, LateralDer, PuertaIzq, PuertaDer, AletaDelIzq, AletaDelDer, AletaTrasIzq, AletaTrasDer }

        /// <summary>
        /// Only detected zones are stored. Obtener returns null for a zone that was not found.
        /// </summary>
        public class MapaZonasCoche
        {
            public Dictionary<ZonaCocheUV, ZonaUVDetectada> Zonas { get; } = new Dictionary<ZonaCocheUV, ZonaUVDetectada>();
            public bool Es3D { get; set; }
            public ZonaUVDetectada Obtener(ZonaCocheUV zona) => Zonas.TryGetValue(zona, out var z) ? z : null;
        }

        /// <summary>
        /// Per-cell sums on a g×g grid, indexed [x,y]. Cells are divided by Count when
        /// consolidated.
        /// </summary>
        private class AcumuladorZonaGrid
        {
            public bool[,] Mask; public float[,] RxSum, RySum, DxSum, DySum, PpmSum; public int[,] Count;
            public AcumuladorZonaGrid(int g) { Mask = new bool[g, g]; RxSum = new float[g, g]; RySum = new float[g, g]; DxSum = new float[g, g]; DySum = new float[g, g]; PpmSum = new float[g, g]; Count = new int[g, g]; }
        }

        /// <summary>
        /// Sorts each part triangle into zones by its averaged normal and its centroid's place in
        /// the body's bounding box. Zone cells are stamped on a 256×256 grid, and each zone's grid
        /// is then reduced to one rectangle. Results are in texture pixels of side tamano.
        /// </summary>
        public static MapaZonasCoche AnalizarZonasCoche3D(PiezaPintableKN5 pieza, int tamano)
        {
            var resultado = new MapaZonasCoche { Es3D = true };
            if (pieza == null || pieza.Mallas == null || pieza.Mallas.Count == 0) return resultado;
            // Flagged UV layouts return an empty map without analysis.
            if (pieza.UVDanadoOProtegido) return resultado;

            double bxMin = double.MaxValue, bxMax = double.MinValue, byMin = double.MaxValue, byMax = double.MinValue, bzMin = double.MaxValue, bzMax = double.MinValue;
            // If any mesh is visible, hidden meshes are left out of both the bounding box and the
            // zone tests; otherwise all meshes are used.
            bool soloVisibles = pieza.Mallas.Any(m => m.EsVisible);
            foreach (var mesh in pieza.Mallas)
            {
                if (soloVisibles && !mesh.EsVisible) continue;
                var pos = mesh.Posiciones3D; var idx = mesh.Indices;
                if (pos == null || idx == null) continue;
                int numV = pos.Length / 3;
                for (int i = 0; i < idx.Length; i++) { int vi = idx[i]; if (vi >= numV) continue; double px = pos[vi * 3], py = pos[vi * 3 + 1], pz = pos[vi * 3 + 2]; if (double.IsNaN(px)||double.IsNaN(py)||double.IsNaN(pz)) continue; if (px < bxMin) bxMin = px; if (px > bxMax) bxMax = px; if (py < byMin) byMin = py; if (py > byMax) byMax = py; if (pz < bzMin) bzMin = pz; if (pz > bzMax) bzMax = pz; }
            }
            // A box that is flat on any axis, or that has no valid points, yields an empty map.
            if (!(bxMin < bxMax && byMin < byMax && bzMin < bzMax)) return resultado;

            // Spans have a floor of 0.05 world units so that normalizing never divides by zero.
            double bxSpan = Math.Max(0.05, bxMax - bxMin), bySpan = Math.Max(0.05, byMax - byMin), bzSpan = Math.Max(0.05, bzMax - bzMin);
            double umbralTri = pieza.TotalTriangulos > 30000 ? 0.12 : 0.22;

            const int G = 256;
            // Converts texture pixels to grid cells. With tamano 2048, one cell covers 8×8 pixels.
            double invCell = G / (double)tamano;
            var grids = new Dictionary<ZonaCocheUV, AcumuladorZonaGrid>();

            void EstamparTri(ZonaCocheUV tipo, double x0, double y0, double x1, double y1, double x2, double y2, double e1x, double e1y, double e1z, double e2x, double e2y, double e2z, double du1, double dv1, double du2, double dv2, double r3x, double r3y, double r3z, double d3x, double d3y, double d3z, double ppm)
            {
                // The zone's 3D right and down directions are projected into this triangle's UV
                // space. If either projection fails, the triangle adds nothing.
                if (!ProyectarDir3DaUV(e1x, e1y, e1z, e2x, e2y, e2z, du1, dv1, du2, dv2, r3x, r3y, r3z, out double rsU, out double rrV)) return;
                if (!ProyectarDir3DaUV(e1x, e1y, e1z, e2x, e2y, e2z, du1, dv1, du2, dv2, d3x, d3y, d3z, out double rdU, out double rdV)) return;
                var g = grids[tipo];
                double gx0 = x0 * invCell, gy0 = y0 * invCell, gx1 = x1 * invCell, gy1 = y1 * invCell, gx2 = x2 * invCell, gy2 = y2 * invCell;
                double area = (gx1 - gx0) * (gy2 - gy0) - (gy1 - gy0) * (gx2 - gx0);
                // Triangles smaller than 0.05 in doubled cell area still count: they mark the cell
                // under their centroid.
                if (Math.Abs(area) < 0.05)
                {
                    int dcx = Math.Clamp((int)((gx0 + gx1 + gx2) / 3.0), 0, G - 1), dcy = Math.Clamp((int)((gy0 + gy1 + gy2) / 3.0), 0, G - 1);
                    g.Mask[dcx, dcy] = true;
                    g.RxSum[dcx, dcy] += (float)rsU; g.RySum[dcx, dcy] += (float)rrV; g.DxSum[dcx, dcy] += (float)rdU; g.DySum[dcx, dcy] += (float)rdV; g.PpmSum[dcx, dcy] += (float)ppm; g.Count[dcx, dcy]++;
                    return;
                }
                // Swapping two vertices makes the winding positive, so the inside test below needs
                // only non-negative edge values.
                if (area < 0) { double t = gx2; gx2 = gx1; gx1 = t; double u = gy2; gy2 = gy1; gy1 = u; }
                int minX = Math.Clamp((int)Math.Floor(Math.Min(gx0, Math.Min(gx1, gx2))), 0, G - 1), maxX = Math.Clamp((int)Math.Ceiling(Math.Max(gx0, Math.Max(gx1, gx2))), 0, G - 1);
                int minY = Math.Clamp((int)Math.Floor(Math.Min(gy0, Math.Min(gy1, gy2))), 0, G - 1), maxY = Math.Clamp((int)Math.Ceiling(Math.Max(gy0, Math.Max(gy1, gy2))), 0, G - 1);
                for (int gy = minY; gy <= maxY; gy++)
                {
                    double cy = gy + 0.5;
                    for (int gx = minX; gx <= maxX; gx++)
                    {
                        double cx = gx + 0.5;
                        double e0 = (gx1 - gx0) * (cy - gy0) - (gy1 - gy0) * (cx - gx0);
                        double e1v = (gx2 - gx1) * (cy - gy1) - (gy2 - gy1) * (cx - gx1);
                        double e2v = (gx0 - gx2) * (cy - gy2) - (gy0 - gy2) * (cx - gx2);
                        // A small negative tolerance also marks cells whose centres sit on an
                        // edge, so shared edges leave no gaps.
                        if (e0 < -0.002 || e1v < -0.002 || e2v < -0.002) continue;
                        g.Mask[gx, gy] = true;
                        g.RxSum[gx, gy] += (float)rsU; g.RySum[gx, gy] += (float)rrV; g.DxSum[gx, gy] += (float)rdU; g.DySum[gx, gy] += (float)rdV; g.PpmSum[gx, gy] += (float)ppm; g.Count[gx, gy]++;
                    }
                }
            }

            foreach (ZonaCocheUV t in Enum.GetValues(typeof(ZonaCocheUV))) grids[t] = new AcumuladorZonaGrid(G);

            foreach (var mesh in pieza.Mallas)
            {
                if (soloVisibles && !mesh.EsVisible) continue;
                var uvs = mesh.UVs; var pos = mesh.Posiciones3D; var nrms = mesh.Normales3D; var idx = mesh.Indices;
                if (uvs == null || pos == null || nrms == null || idx == null) continue;
                int numVte = Math.Min(uvs.Length / 2, Math.Min(pos.Length / 3, nrms.Length / 3));
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    int a = idx[i], b = idx[i + 1], c = idx[i + 2];
                    if (a >= numVte || b >= numVte || c >= numVte) continue;
                    double u0 = uvs[a * 2], v0 = uvs[a * 2 + 1], u1 = uvs[b * 2], v1 = uvs[b * 2 + 1], u2 = uvs[c * 2], v2 = uvs[c * 2 + 1];
                    if (double.IsNaN(u0) || double.IsNaN(v0) || double.IsNaN(u1) || double.IsNaN(v1) || double.IsNaN(u2) || double.IsNaN(v2)) continue;
                    // Same floor shift and seam threshold as the other generators. UVs are then
                    // scaled by tamano, not tamano−1.
                    double ox = Math.Floor((u0 + u1 + u2) / 3.0), oy = Math.Floor((v0 + v1 + v2) / 3.0);
                    u0 -= ox; u1 -= ox; u2 -= ox; v0 -= oy; v1 -= oy; v2 -= oy;
                    if (Math.Abs(u0 - u1) > umbralTri || Math.Abs(u1 - u2) > umbralTri || Math.Abs(u2 - u0) > umbralTri || Math.Abs(v0 - v1) > umbralTri || Math.Abs(v1 - v2) > umbralTri || Math.Abs(v2 - v0) > umbralTri) continue;
                    double gx0 = u0 * tamano, gy0 = v0 * tamano, gx1 = u1 * tamano, gy1 = v1 * tamano, gx2 = u2 * tamano, gy2 = v2 * tamano;
                    double area2 = 0.5 * Math.Abs((gx1 - gx0) * (gy2 - gy0) - (gy1 - gy0) * (gx2 - gx0));
                    // Triangles under a quarter pixel of UV area are ignored.
                    if (area2 < 0.25) continue;

                    double wx0 = pos[a * 3], wy0 = pos[a * 3 + 1], wz0 = pos[a * 3 + 2];
                    double wx1 = pos[b * 3], wy1 = pos[b * 3 + 1], wz1 = pos[b * 3 + 2];
                    double wx2 = pos[c * 3], wy2 = pos[c * 3 + 1], wz2 = pos[c * 3 + 2];
                    double wcx = (wx0 + wx1 + wx2) / 3.0, wcy = (wy0 + wy1 + wy2) / 3.0, wcz = (wz0 + wz1 + wz2) / 3.0;
                    // The face normal is the normalized sum of the three vertex normals. Triangles
                    // where they cancel out are skipped.
                    double nxS = nrms[a * 3] + nrms[b * 3] + nrms[c * 3], nyS = nrms[a * 3 + 1] + nrms[b * 3 + 1] + nrms[c * 3 + 1], nzS = nrms[a * 3 + 2] + nrms[b * 3 + 2] + nrms[c * 3 + 2];
                    double nLen = Math.Sqrt(nxS * nxS + nyS * nyS + nzS * nzS);
                    if (nLen < 0.00001) continue;
                    nxS /= nLen; nyS /= nLen; nzS /= nLen;

                    // The centroid is normalized to 0–1 within the bounding box. The zone tests
                    // below read +Y as up, +Z as the front and +X as the car's left side.
                    double cxR = (wcx - bxMin) / bxSpan, cyR = (wcy - byMin) / bySpan, czR = (wcz - bzMin) / bzSpan;
                    double e1x = wx1 - wx0, e1y = wy1 - wy0, e1z = wz1 - wz0;
                    double e2x = wx2 - wx0, e2y = wy2 - wy0, e2z = wz2 - wz0;
                    double d01 = Math.Sqrt(e1x * e1x + e1y * e1y + e1z * e1z) + Math.Sqrt(e2x * e2x + e2y * e2y + e2z * e2z);
                    double d123 = Math.Sqrt((gx1 - gx0) * (gx1 - gx0) + (gy1 - gy0) * (gy1 - gy0)) + Math.Sqrt((gx2 - gx0) * (gx2 - gx0) + (gy2 - gy0) * (gy2 - gy0));
                    // Texture pixels per world unit, estimated from two edge lengths. For example,
                    // 0.2 world units against 80 UV pixels gives 400, clamped to 120–1400, with
                    // 420 used when edges are tiny. A triangle may stamp several zones, such as a
                    // door and its whole side.
                    double worldPerUv = d01 > 0.004 && d123 > 0.5 ? Math.Clamp(d123 / d01, 120.0, 1400.0) : 420.0;

                    // Capó: mirando arriba, zona delantera
                    if (nyS > 0.62 && czR >= 0.57 && czR <= 0.94 && Math.Abs(cxR - 0.5) <= 0.36 && cyR >= 0.24 && cyR <= 0.80)
                        EstamparTri(ZonaCocheUV.Capo, gx0, gy0, gx1, gy1, gx2, gy2, e1x, e1y, e1z, e2x, e2y, e2z, gx1 - gx0, gy1 - gy0, gx2 - gx0, gy2 - gy0, 1.0, 0.0, 0.0, 0.0, 0.0, 1.0, worldPerUv);

                    // Techo: mirando arriba, parte más alta
                    if (nyS > 0.72 && cyR >= 0.77 && czR >= 0.14 && czR <= 0.66 && Math.Abs(cxR - 0.5) <= 0.35)
                        EstamparTri(ZonaCocheUV.Techo, gx0, gy0, gx1, gy1, gx2, gy2, e1x, e1y, e1z, e2x, e2y, e2z, gx1 - gx0, gy1 - gy0, gx2 - gx0, gy2 - gy0, 1.0, 0.0, 0.0, 0.0, 0.0, 1.0, worldPerUv);

                    // Frontal: mira hacia delante
                    if (nzS > 0.72 && cyR >= 0.14 && cyR <= 0.54 && Math.Abs(cxR - 0.5) <= 0.36)
                        EstamparTri(ZonaCocheUV.Frontal, gx0, gy0, gx1, gy1, gx2, gy2, e1x, e1y, e1z, e2x, e2y, e2z, gx1 - gx0, gy1 - gy0, gx2 - gx0, gy2 - gy0, 1.0, 0.0, 0.0, 0.0, -1.0, 0.0, worldPerUv);

                    // Trasera: mira hacia atrás
                    if (nzS < -0.62 && cyR >= 0.18 && cyR <= 0.80 && Math.Abs(cxR - 0.5) <= 0.36)
                        EstamparTri(ZonaCocheUV.Trasera, gx0, gy0, gx1, gy1, gx2, gy2, e1x, e1y, e1z, e2x, e2y, e2z, gx1 - gx0, gy1 - gy0, gx2 - gx0, gy2 - gy0, -1.0, 0.0, 0.0, 0.0, -1.0, 0.0, worldPerUv);

                    // Lateral izquierdo
                    if (nxS > 0.58 && cxR > 0.54 && cyR >= 0.08 && cyR <= 0.74 && czR >= 0.08 && czR <= 0.92)
                        EstamparTri(ZonaCocheUV.LateralIzq, gx0, gy0, gx1, gy1, gx2, gy2, e1x, e1y, e1z, e2x, e2y, e2z, gx1 - gx0, gy1 - gy0, gx2 - gx0, gy2 - gy0, 0.0, 0.0, -1.0, 0.0, -1.0, 0.0, worldPerUv);

                    // Puerta izquierda: zona central del lateral izquierdo
                    if (nxS > 0.72 && cxR > 0.58 && cyR >= 0.14 && cyR <= 0.62 && czR >= 0.27 && czR <= 0.67)
                        EstamparTri(ZonaCocheUV.PuertaIzq, gx0, gy0, gx1, gy1, gx2, gy2, e1x, e1y, e1z, e2x, e2y, e2z, gx1 - gx0, gy1 - gy0, gx2 - gx0, gy2 - gy0, 0.0, 0.0, -1.0, 0.0, -1.0, 0.0, worldPerUv);

                    // Aleta delantera izquierda: por encima de la rueda delantera
                    if (nxS > 0.68 && cxR > 0.55 && cyR >= 0.36 && cyR <= 0.68 && czR >= 0.66 && czR <= 0.90)
                        EstamparTri(ZonaCocheUV.AletaDelIzq, gx0, gy0, gx1, gy1, gx2, gy2, e1x, e1y, e1z, e2x, e2y, e2z, gx1 - gx0, gy1 - gy0, gx2 - gx0, gy2 - gy0, 0.0, 0.0, -1.0, 0.0, -1.0, 0.0, worldPerUv);

                    // Aleta trasera izquierda: por encima de la rueda trasera
                    if (nxS > 0.68 && cxR > 0.55 && cyR >= 0.24 && cyR <= 0.68 && czR >= 0.06 && czR <= 0.29)
                        EstamparTri(ZonaCocheUV.AletaTrasIzq, gx0, gy0, gx1, gy1, gx2, gy2, e1x, e1y, e1z, e2x, e2y, e2z, gx1 - gx0, gy1 - gy0, gx2 - gx0, gy2 - gy0, 0.0, 0.0, -1.0, 0.0, -1.0, 0.0, worldPerUv);

                    // Lateral derecho
                    if (nxS < -0.58 && cxR < 0.46 && cyR >= 0.08 && cyR <= 0.74 && czR >= 0.08 && czR <= 0.92)
                        EstamparTri(ZonaCocheUV.LateralDer, gx0, gy0, gx1, gy1, gx2, gy2, e1x, e1y, e1z, e2x, e2y, e2z, gx1 - gx0, gy1 - gy0, gx2 - gx0, gy2 - gy0, 0.0, 0.0, 1.0, 0.0, -1.0, 0.0, worldPerUv);

                    // Puerta derecha
                    if (nxS < -0.72 && cxR < 0.42 && cyR >= 0.14 && cyR <= 0.62 && czR >= 0.27 && czR <= 0.67)
                        EstamparTri(ZonaCocheUV.PuertaDer, gx0, gy0, gx1, gy1, gx2, gy2, e1x, e1y, e1z, e2x, e2y, e2z, gx1 - gx0, gy1 - gy0, gx2 - gx0, gy2 - gy0, 0.0, 0.0, 1.0, 0.0, -1.0, 0.0, worldPerUv);

                    // Aleta delantera derecha
                    if (nxS < -0.68 && cxR < 0.45 && cyR >= 0.36 && cyR <= 0.68 && czR >= 0.66 && czR <= 0.90)
                        EstamparTri(ZonaCocheUV.AletaDelDer, gx0, gy0, gx1, gy1, gx2, gy2, e1x, e1y, e1z, e2x, e2y, e2z, gx1 - gx0, gy1 - gy0, gx2 - gx0, gy2 - gy0, 0.0, 0.0, 1.0, 0.0, -1.0, 0.0, worldPerUv);

                    // Aleta trasera derecha
                    if (nxS < -0.68 && cxR < 0.45 && cyR >= 0.24 && cyR <= 0.68 && czR >= 0.06 && czR <= 0.29)
                        EstamparTri(ZonaCocheUV.AletaTrasDer, gx0, gy0, gx1, gy1, gx2, gy2, e1x, e1y, e1z, e2x, e2y, e2z, gx1 - gx0, gy1 - gy0, gx2 - gx0, gy2 - gy0, 0.0, 0.0, 1.0, 0.0, -1.0, 0.0, worldPerUv);
                }
            }

            // Zones whose grid reduces to nothing usable are left out of the map.
            foreach (var kv in grids)
            {
                var zona = ConsolidarZonaDesdeGrid(kv.Key, kv.Value, G, tamano);
                if (zona != null) resultado.Zonas[kv.Key] = zona;
            }
            return resultado;
        }

        /// <summary>
        /// Expresses a 3D direction as a combination of the triangle's two edges by solving the 2×2
        /// least-squares system, then applies the same weights to the UV edges and normalizes. For
        /// e1=(1,0,0), e2=(0,0,1) and dir=(1,0,0), it gives alpha 1 and beta 0, so the result is
        /// the first UV edge's direction.
        /// </summary>
        private static bool ProyectarDir3DaUV(double e1x, double e1y, double e1z, double e2x, double e2y, double e2z, double du1, double dv1, double du2, double dv2, double dirX, double dirY, double dirZ, out double uDir, out double vDir)
        {
            double d11 = e1x * e1x + e1y * e1y + e1z * e1z;
            double d12 = e1x * e2x + e1y * e2y + e1z * e2z;
            double d22 = e2x * e2x + e2y * e2y + e2z * e2z;
            double det = d11 * d22 - d12 * d12;
            if (det < 1e-10) { uDir = 0; vDir = 0; return false; }
            double b1 = dirX * e1x + dirY * e1y + dirZ * e1z;
            double b2 = dirX * e2x + dirY * e2y + dirZ * e2z;
            // Cramer's rule on the Gram matrix. A determinant below 1e-10, from near-parallel
            // edges, has already returned false.
            double alpha = (d22 * b1 - d12 * b2) / det, beta = (-d12 * b1 + d11 * b2) / det;
            uDir = alpha * du1 + beta * du2; vDir = alpha * dv1 + beta * dv2;
            double len = Math.Sqrt(uDir * uDir + vDir * vDir);
            if (len < 0.0001) { uDir = 0; vDir = 0; return false; }
            uDir /= len; vDir /= len; return true;
        }

        /// <summary>
        /// Reduces one zone's stamp grid to a rectangle. Steps: keep the largest 4-connected
        /// region, average its directions, compute distances to the region edge, pick seeds far
        /// from the edge, grow rotated rectangles from them, and keep the best. Returns null when
        /// the region is too small or thin.
        /// </summary>
        private static ZonaUVDetectada ConsolidarZonaDesdeGrid(ZonaCocheUV tipo, AcumuladorZonaGrid acc, int G, int tamano)
        {
            var comp = new int[G, G];
            int numComp = 0, mejorComp = 0, mejorArea = 0;
            var cola = new Queue<(int x, int y)>();
            for (int gy = 0; gy < G; gy++)
                for (int gx = 0; gx < G; gx++)
                {
                    if (!acc.Mask[gx, gy] || comp[gx, gy] != 0) continue;
                    // Breadth-first flood fill labels each region and counts its cells.
                    numComp++; int area = 0; comp[gx, gy] = numComp; cola.Enqueue((gx, gy));
                    while (cola.Count > 0)
                    {
                        var (cx, cy) = cola.Dequeue(); area++;
                        if (cx > 0 && acc.Mask[cx - 1, cy] && comp[cx - 1, cy] == 0) { comp[cx - 1, cy] = numComp; cola.Enqueue((cx - 1, cy)); }
                        if (cx + 1 < G && acc.Mask[cx + 1, cy] && comp[cx + 1, cy] == 0) { comp[cx + 1, cy] = numComp; cola.Enqueue((cx + 1, cy)); }
                        if (cy > 0 && acc.Mask[cx, cy - 1] && comp[cx, cy - 1] == 0) { comp[cx, cy - 1] = numComp; cola.Enqueue((cx, cy - 1)); }
                        if (cy + 1 < G && acc.Mask[cx, cy + 1] && comp[cx, cy + 1] == 0) { comp[cx, cy + 1] = numComp; cola.Enqueue((cx, cy + 1)); }
                    }
                    if (area > mejorArea) { mejorArea = area; mejorComp = numComp; }
                }
            // Fewer than 45 cells in the largest region means no zone.
            if (mejorComp == 0 || mejorArea < 45) return null;

            double sRx = 0, sRy = 0, sDx = 0, sDy = 0, sPpm = 0, sCx = 0, sCy = 0; int n = 0;
            for (int gy = 0; gy < G; gy++)
                for (int gx = 0; gx < G; gx++)
                {
                    if (comp[gx, gy] != mejorComp) continue;
                    int cnt = Math.Max(1, acc.Count[gx, gy]);
                    // Each cell contributes the mean of its own samples, so cells hit by many
                    // triangles do not outweigh others.
                    sRx += acc.RxSum[gx, gy] / cnt; sRy += acc.RySum[gx, gy] / cnt; sDx += acc.DxSum[gx, gy] / cnt; sDy += acc.DySum[gx, gy] / cnt; sPpm += acc.PpmSum[gx, gy] / cnt;
                    sCx += gx + 0.5; sCy += gy + 0.5; n++;
                }
            if (n < 45) return null;
            double modRx = Math.Sqrt(sRx * sRx + sRy * sRy), modDx = Math.Sqrt(sDx * sDx + sDy * sDy);
            if (modRx < 0.0001 || modDx < 0.0001) return null;
            // Summed right and down vectors are normalized. A near-zero sum, from directions that
            // cancel, has already returned null.
            double rx = sRx / modRx, ry = sRy / modRx, dxDir = sDx / modDx, dyDir = sDy / modDx;
            double crossZ = rx * dyDir - ry * dxDir;
            // Down is rebuilt at right angles to right, on the same side as the measured down. For
            // example, right (1,0) with measured down (0.1,0.99) gives down (0,1).
            double downX = crossZ >= 0 ? -ry : ry, downY = crossZ >= 0 ? rx : -rx;
            // The stored scale is the mean of cell averages, clamped to 160–1200.
            double ppmAlmacen = Math.Clamp(sPpm / n, 160.0, 1200.0);

            var dist = new int[G, G];
            int maxDist = 0;
            for (int gy = 0; gy < G; gy++)
                for (int gx = 0; gx < G; gx++)
                {
                    if (comp[gx, gy] != mejorComp) continue;
                    // Forward pass of a city-block distance transform. Cells on the grid border
                    // get 1, and cells next to non-region cells (distance 0) get 1 as well.
                    if (gx == 0 || gy == 0 || gx == G - 1 || gy == G - 1) dist[gx, gy] = 1;
                    else dist[gx, gy] = 1 + Math.Min(dist[gx - 1, gy], dist[gx, gy - 1]);
                }
            for (int gy = G - 1; gy >= 0; gy--)
                for (int gx = G - 1; gx >= 0; gx--)
                {
                    if (comp[gx, gy] != mejorComp) continue;
                    // The backward pass takes the right and lower neighbours, so dist becomes the
                    // distance to the nearest cell outside the region.
                    if (gx < G - 1 && gy < G - 1) dist[gx, gy] = Math.Min(dist[gx, gy], 1 + Math.Min(dist[gx + 1, gy], dist[gx, gy + 1]));
                    if (dist[gx, gy] > maxDist) maxDist = dist[gx, gy];
                }
            // A region whose deepest cell is under 3 cells from its edge is too thin to hold a
            // rectangle.
            if (maxDist < 3) return null;
            int minMargen = maxDist >= 5 ? 2 : 1;

            var seeds = new List<(int gy, int gx, int d)>();
            // Seeds are sampled on odd cells and need at least 55% of the maximum depth. For
            // example, maxDist 10 gives a threshold of max(3, 5) = 5.
            int umbralSemilla = Math.Max(minMargen + 1, (int)(maxDist * 0.55));
            for (int gy = 1; gy < G - 1; gy += 2)
                for (int gx = 1; gx < G - 1; gx += 2)
                    if (comp[gx, gy] == mejorComp && dist[gx, gy] >= umbralSemilla) seeds.Add((gy, gx, dist[gx, gy]));
            // The deepest seeds are tried first.
            seeds.Sort((a, b) => b.d.CompareTo(a.d));

            // A point is usable only if it lies in the chosen region and at least minMargen cells
            // inside it.
            bool CeldaSegura(double gx, double gy) { int ix = (int)Math.Floor(gx), iy = (int)Math.Floor(gy); return ix >= 0 && ix < G && iy >= 0 && iy < G && comp[ix, iy] == mejorComp && dist[ix, iy] >= minMargen; }
            // Checks a segment along the down axis at offset uPos, sampling every 0.9 cells plus
            // the exact end point, so no cell is skipped.
            bool TiraVerticalSegura(double cxG, double cyG, double uPos, double halfV) { for (double v = -halfV; v <= halfV + 0.01; v += 0.9) { double vv = Math.Min(v, halfV); if (!CeldaSegura(cxG + uPos * rx + vv * downX, cyG + uPos * ry + vv * downY)) return false; } return true; }
            bool TiraHorizontalSegura(double cxG, double cyG, double vPos, double halfU) { for (double u = -halfU; u <= halfU + 0.01; u += 0.9) { double uu = Math.Min(u, halfU); if (!CeldaSegura(cxG + uu * rx + vPos * downX, cyG + uu * ry + vPos * downY)) return false; } return true; }

            const int maxSemillasUsadas = 28;
            const double distMinEntreSemillasSq = 5.0 * 5.0;
            var semillasUsadas = new List<(double gy, double gx)>();
            // Keeps at most 28 seeds that are at least 5 cells apart, to limit growth work to
            // distinct spots.
            foreach (var s in seeds)
            {
                bool cercana = false;
                for (int i = 0; i < semillasUsadas.Count; i++) { double ddy = semillasUsadas[i].gy - (s.gy + 0.5), ddx = semillasUsadas[i].gx - (s.gx + 0.5); if (ddy * ddy + ddx * ddx < distMinEntreSemillasSq) { cercana = true; break; } }
                if (cercana) continue;
                semillasUsadas.Add((s.gy + 0.5, s.gx + 0.5));
                if (semillasUsadas.Count >= maxSemillasUsadas) break;
            }
            if (semillasUsadas.Count == 0) return null;

            double mejorAreaI = 0, mejorUPosI = semillasUsadas[0].gx, mejorVPosI = semillasUsadas[0].gy, mejorHUI = 0, mejorHVI = 0;
            foreach (var semilla in semillasUsadas)
            {
                for (int refinado = 0; refinado < 2; refinado++)
                {
                    // Both passes start from a 2×2-cell rectangle. The first pass may widen twice
                    // for each height step, and the second pass once.
                    double hU = 1.0, hV = 1.0;
                    if (!TiraHorizontalSegura(semilla.gx, semilla.gy, -hV, hU) || !TiraHorizontalSegura(semilla.gx, semilla.gy, hV, hU)) continue;
                    bool creciendo = true;
                    while (creciendo && hU < 95 && hV < 95)
                    {
                        creciendo = false;
                        // Widening stops past 3.2 times the half-height. The new side columns must
                        // be safe over the current height.
                        for (int b = 0; b < (refinado == 0 ? 2 : 1); b++) { double nU = hU + 1.0; if (nU > hV * 3.2) break; if (TiraVerticalSegura(semilla.gx, semilla.gy, -nU, hV) && TiraVerticalSegura(semilla.gx, semilla.gy, nU, hV)) { hU = nU; creciendo = true; } }
                        double nV = hV + 1.0; if (nV > hU * 1.6) continue; if (TiraHorizontalSegura(semilla.gx, semilla.gy, -nV, hU) && TiraHorizontalSegura(semilla.gx, semilla.gy, nV, hU)) { hV = nV; creciendo = true; }
                    }
                    // Score is the full area, with a 15% bonus when width/height falls between
                    // 1.15 and 2.8, which favours panel-like rectangles over squares.
                    double areaI = hU * 2.0 * (hV * 2.0), ratioI = hU / Math.Max(0.5, hV), bonusI = ratioI >= 1.15 && ratioI <= 2.8 ? 1.15 : 1.0, scoreI = areaI * bonusI;
                    if (scoreI > mejorAreaI) { mejorAreaI = scoreI; mejorUPosI = semilla.gx; mejorVPosI = semilla.gy; mejorHUI = hU; mejorHVI = hV; }
                }
            }

            double finalCentroXIu = mejorUPosI, finalCentroYIv = mejorVPosI, finalHalfUxi = mejorHUI, finalHalfVxi = mejorHVI;
            // Converts cells to texture pixels. With tamano 2048, a half-width of 6 cells gives 96
            // pixels. Results narrower than 42 or shorter than 26 pixels are rejected.
            double finalAnchoUVxi = finalHalfUxi * 2.0 * (tamano / (double)G), finalAltoUVxi = finalHalfVxi * 2.0 * (tamano / (double)G);
            if (finalAnchoUVxi < 42 || finalAltoUVxi < 26) return null;

            double cgX = sCx / n, cgY = sCy / n;
            var relUs = new List<double>(n); var relVs = new List<double>(n);
            for (int gy = 0; gy < G; gy++)
                for (int gx = 0; gx < G; gx++)
                {
                    if (comp[gx, gy] != mejorComp) continue;
                    double dU = gx + 0.5 - cgX, dV = gy + 0.5 - cgY;
                    // Every region cell is projected onto the right and down axes, relative to the
                    // region's centroid.
                    relUs.Add(dU * rx + dV * ry); relVs.Add(dU * downX + dV * downY);
                }
            relUs.Sort(); relVs.Sort();
            // The 3rd and 97th percentiles trim outliers. Both sorted lists have the same length,
            // so one pair of indices serves both.
            int idxU0 = Math.Clamp((int)(relUs.Count * 0.03), 0, relUs.Count - 1), idxU1 = Math.Clamp((int)(relUs.Count * 0.97), 0, relUs.Count - 1);
            double totalAncho = Math.Max(finalAnchoUVxi, (relUs[idxU1] - relUs[idxU0]) * (tamano / (double)G));
            double totalAlto = Math.Max(finalAltoUVxi, (relVs[idxU1] - relVs[idxU0]) * (tamano / (double)G));
            double totalRelU = (relUs[idxU0] + relUs[idxU1]) / 2.0, totalRelV = (relVs[idxU0] + relVs[idxU1]) / 2.0;
            double totalCentroXIu = (cgX + totalRelU * rx + totalRelV * downX) * (tamano / (double)G);
            double totalCentroYIv = (cgY + totalRelU * ry + totalRelV * downY) * (tamano / (double)G);

            // Rotation and flip come from the same orthogonal axes stored in the Dir fields.
            CalcularTransformacion(rx, ry, downX, downY, out var finalRot, out var finalVolt);

            return new ZonaUVDetectada
            {
                Zona = tipo, CentroX = Math.Clamp(finalCentroXIu * (tamano / (double)G), 16, tamano - 16), CentroY = Math.Clamp(finalCentroYIv * (tamano / (double)G), 16, tamano - 16), AnchoUV = finalAnchoUVxi, AltoUV = finalAltoUVxi,
                TotalCentroX = Math.Clamp(totalCentroXIu, 16, tamano - 16), TotalCentroY = Math.Clamp(totalCentroYIv, 16, tamano - 16), TotalAnchoUV = totalAncho, TotalAltoUV = totalAlto,
                PxPerMeter = ppmAlmacen, DirRightX = rx, DirRightY = ry, DirDownX = downX, DirDownY = downY, Rotacion = finalRot, VoltearH = finalVolt, AreaTotal = n * (tamano / (double)G) * (tamano / (double)G)
            };
        }

        /// <summary>
        /// Style names shown to users. The index order matches the cases in EvaluarPixelLibrea3D,
        /// where index 5 is the default case.
        /// </summary>
        public static readonly string[] NombresDisenosLibrea3D = {
            "GT3 Diagonal Pro", "WRC Rally Attack", "Le Mans Clásico", "Endurance Bicolor", "Cup Touring Aero", "Geométrico Stealth"
        };

        /// <summary>
        /// Paints a complete procedural livery in UV space. Each texel gets the box-normalized 3D
        /// position and normal interpolated from its triangle, and the selected style turns those
        /// into a colour. Returns null for flagged UVs, empty parts or a flat bounding box.
        /// </summary>
        public static BitmapSource GenerarLibreaPintada3D(PiezaPintableKN5 pieza, int tamano, System.Windows.Media.Color colorBase, System.Windows.Media.Color color2, System.Windows.Media.Color color3, int estiloIndex, int variante = 0)
        {
            if (pieza == null || pieza.Mallas == null || pieza.Mallas.Count == 0 || pieza.UVDanadoOProtegido) return null;

            double bxMin = double.MaxValue, bxMax = double.MinValue, byMin = double.MaxValue, byMax = double.MinValue, bzMin = double.MaxValue, bzMax = double.MinValue;
            bool soloVisibles = pieza.Mallas.Any(m => m.EsVisible);
            foreach (var mesh in pieza.Mallas)
            {
                if (soloVisibles && !mesh.EsVisible) continue;
                var pos = mesh.Posiciones3D; var idx = mesh.Indices;
                if (pos == null || idx == null) continue;
                int numV = pos.Length / 3;
                for (int i = 0; i < idx.Length; i++) { int vi = idx[i]; if (vi >= numV) continue; double px = pos[vi * 3], py = pos[vi * 3 + 1], pz = pos[vi * 3 + 2]; if (double.IsNaN(px)||double.IsNaN(py)||double.IsNaN(pz)) continue; if (px < bxMin) bxMin = px; if (px > bxMax) bxMax = px; if (py < byMin) byMin = py; if (py > byMax) byMax = py; if (pz < bzMin) bzMin = pz; if (pz > bzMax) bzMax = pz; }
            }
            if (!(bxMin < bxMax && byMin < byMax && bzMin < bzMax)) return null;
            // Stored as reciprocals so each vertex maps into 0–1 per axis with a multiplication.
            double xS = 1.0 / Math.Max(0.05, bxMax - bxMin), yS = 1.0 / Math.Max(0.05, byMax - byMin), zS = 1.0 / Math.Max(0.05, bzMax - bzMin);
            double umbralTri = pieza.TotalTriangulos > 30000 ? 0.12 : 0.22;

            // Indices wrap: estiloIndex −7 selects style 1, and variante 4 selects variant 1.
            int estilo = Math.Abs(estiloIndex) % NombresDisenosLibrea3D.Length;
            int varMod = Math.Abs(variante) % 3;

            int stride = tamano * 4;
            byte[] buf = new byte[tamano * stride];
            foreach (var mesh in pieza.Mallas)
            {
                if (soloVisibles && !mesh.EsVisible) continue;
                var uvs = mesh.UVs; var pos = mesh.Posiciones3D; var nrms = mesh.Normales3D; var idx = mesh.Indices;
                if (uvs == null || pos == null || nrms == null || idx == null) continue;
                int numVte = Math.Min(uvs.Length / 2, Math.Min(pos.Length / 3, nrms.Length / 3));
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    int a = idx[i], b = idx[i + 1], c = idx[i + 2];
                    if (a >= numVte || b >= numVte || c >= numVte) continue;
                    double su0 = uvs[a * 2], sv0 = uvs[a * 2 + 1], su1 = uvs[b * 2], sv1 = uvs[b * 2 + 1], su2 = uvs[c * 2], sv2 = uvs[c * 2 + 1];
                    if (double.IsNaN(su0) || double.IsNaN(sv0) || double.IsNaN(su1) || double.IsNaN(sv1) || double.IsNaN(su2) || double.IsNaN(sv2)) continue;

                    double ox = Math.Floor((su0 + su1 + su2) / 3.0), oy = Math.Floor((sv0 + sv1 + sv2) / 3.0);
                    su0 -= ox; su1 -= ox; su2 -= ox; sv0 -= oy; sv1 -= oy; sv2 -= oy;
                    if (Math.Abs(su0 - su1) > umbralTri || Math.Abs(su1 - su2) > umbralTri || Math.Abs(su2 - su0) > umbralTri || Math.Abs(sv0 - sv1) > umbralTri || Math.Abs(sv1 - sv2) > umbralTri || Math.Abs(sv2 - sv0) > umbralTri) continue;

                    double sX=su0*(tamano-1), sY=sv0*(tamano-1), eX=su1*(tamano-1), eY=sv1*(tamano-1), gX=su2*(tamano-1), gY=sv2*(tamano-1);
                    double area2 = (eX - sX) * (gY - sY) - (eY - sY) * (gX - sX);
                    // Degenerate UV triangles are skipped before 1/area is taken.
                    if (Math.Abs(area2) < 0.01) continue;

                    int ia = a, ib = b, ic = c;
                    // Swapping both the pixel coordinates and the vertex indices keeps the 3D
                    // attributes attached to their UV corners after the winding flip.
                    if (area2 < 0) { ib = c; ic = b; double t = gX; gX = eX; eX = t; t = gY; gY = eY; eY = t; area2 = -area2; }
                    double invA = 1.0 / area2;

                    double wxA = pos[ia * 3], wyA = pos[ia * 3 + 1], wzA = pos[ia * 3 + 2];
                    double wxB = pos[ib * 3], wyB = pos[ib * 3 + 1], wzB = pos[ib * 3 + 2];
                    double wxC = pos[ic * 3], wyC = pos[ic * 3 + 1], wzC = pos[ic * 3 + 2];
                    double nxA = (wxA - bxMin) * xS, nyA = (wyA - byMin) * yS, nzA = (wzA - bzMin) * zS;
                    double nxB = (wxB - bxMin) * xS, nyB = (wyB - byMin) * yS, nzB = (wzB - bzMin) * zS;
                    double nxC = (wxC - bxMin) * xS, nyC = (wyC - byMin) * yS, nzC = (wzC - bzMin) * zS;

                    double nmA = nrms[ia * 3], nmAy = nrms[ia * 3 + 1], nmAz = nrms[ia * 3 + 2];
                    double nmB = nrms[ib * 3], nmBy = nrms[ib * 3 + 1], nmBz = nrms[ib * 3 + 2];
                    double nmC = nrms[ic * 3], nmCy = nrms[ic * 3 + 1], nmCz = nrms[ic * 3 + 2];

                    int minX = Math.Clamp((int)Math.Floor(Math.Min(sX, Math.Min(eX, gX))), 0, tamano - 1), maxX = Math.Clamp((int)Math.Ceiling(Math.Max(sX, Math.Max(eX, gX))), 0, tamano - 1);
                    int minY = Math.Clamp((int)Math.Floor(Math.Min(sY, Math.Min(eY, gY))), 0, tamano - 1), maxY = Math.Clamp((int)Math.Ceiling(Math.Max(sY, Math.Max(eY, gY))), 0, tamano - 1);
                    for (int py = minY; py <= maxY; py++)
                    {
                        int rowI = py * stride;
                        double fy = py + 0.5;
                        for (int px = minX; px <= maxX; px++)
                        {
                            double fx = px + 0.5;
                            double e0 = (eX - sX) * (fy - sY) - (eY - sY) * (fx - sX), e1 = (gX - eX) * (fy - eY) - (gY - eY) * (fx - eX), e2 = (sX - gX) * (fy - gY) - (sY - gY) * (fx - gX);
                            if (e0 < -0.001 || e1 < -0.001 || e2 < -0.001) continue;

                            // Each edge value divided by area is the weight of the vertex opposite
                            // that edge. e1, from B to C, weights A. The weights sum to 1 inside.
                            double ba = e1 * invA, bb = e2 * invA, bc = e0 * invA;
                            // Position and normal are interpolated linearly. The normal is not
                            // renormalized, so the styles' thresholds act on slightly shortened
                            // normals inside triangles.
                            double tx = ba * nxA + bb * nxB + bc * nxC, ty = ba * nyA + bb * nyB + bc * nyC, tz = ba * nzA + bb * nzB + bc * nzC;
                            double nnx = ba * nmA + bb * nmB + bc * nmC, nny = ba * nmAy + bb * nmBy + bc * nmCy, nnz = ba * nmAz + bb * nmBz + bc * nmCz;

                            EvaluarPixelLibrea3D(estilo, varMod, tx, ty, tz, nnx, nny, nnz, colorBase, color2, color3, out byte r, out byte g, out byte blu);
                            int dp = rowI + px * 4;
                            buf[dp] = blu; buf[dp + 1] = g; buf[dp + 2] = r; buf[dp + 3] = 255;
                        }
                    }
                }
            }

            // Texels that are still transparent are filled from opaque neighbours, two pixels
            // deep, so sampling at island edges does not pick up black.
            DilatarBordesTransparentes(buf, tamano, 2);

            var bmp = BitmapSource.Create(tamano, tamano, 96, 96, PixelFormats.Bgra32, null, buf, stride);
            bmp.Freeze(); return bmp;
        }

        /// <summary>
        /// Smoothstep 3t²−2t³ over [e0,e1]. Franja is a soft-edged band from lo to hi, and Paso is
        /// a soft step at edge. For example, Suave(0,1,0.5) = 0.5, and the default aa gives
        /// transitions about 0.003 wide.
        /// </summary>
        internal static double Suave(double e0, double e1, double val) { double t = Math.Clamp((val - e0) / Math.Max(1e-6, e1 - e0), 0, 1); return t * t * (3 - 2 * t); }
        internal static double Franja(double val, double lo, double hi, double aa = 0.0016) { return Suave(lo - aa, lo + aa, val) * (1.0 - Suave(hi - aa, hi + aa, val)); }
        internal static double Paso(double val, double edge, double aa = 0.0016) { return Suave(edge - aa, edge + aa, val); }

        /// <summary>
        /// Lays colour layers over the base in order, each weighted by a soft mask, so later layers
        /// cover earlier ones. tx, ty and tz are box-normalized coordinates from 0 to 1, and nx, ny
        /// and nz form the interpolated normal.
        /// </summary>
        private static void EvaluarPixelLibrea3D(int estilo, int varMod, double tx, double ty, double tz, double nx, double ny, double nz, System.Windows.Media.Color cBase, System.Windows.Media.Color c2, System.Windows.Media.Color c3, out byte r, out byte g, out byte b)
        {
            System.Windows.Media.Color Mezclar(System.Windows.Media.Color o, System.Windows.Media.Color n, double f)
            {
                if (f <= 0.001) return o;
                if (f >= 0.999) return n;
                return System.Windows.Media.Color.FromRgb((byte)(o.R + (n.R - o.R) * f), (byte)(o.G + (n.G - o.G) * f), (byte)(o.B + (n.B - o.B) * f));
            }

            // cx is 0 on the box's X centreline and 1 at either side, which makes the designs
            // mirror-symmetric.
            double cx = Math.Abs(tx - 0.5) * 2.0;
            System.Windows.Media.Color cFinal = cBase;

            double lumBase = cBase.R * 0.299 + cBase.G * 0.587 + cBase.B * 0.114;
            // The tone shifts by 34 per channel: lighter for dark bases, darker for light ones.
            // Base (200,30,30) has luminance about 81, so the shifted tone is (234,64,64).
            double varPaintAmt = lumBase > 125 ? -34.0 : 34.0;
            System.Windows.Media.Color cVarPaint = System.Windows.Media.Color.FromRgb((byte)Math.Clamp(cBase.R + varPaintAmt, 0, 255), (byte)Math.Clamp(cBase.G + varPaintAmt, 0, 255), (byte)Math.Clamp(cBase.B + varPaintAmt, 0, 255));

            switch (estilo)
            {
                // Style 0: diagonal bands on a blend of 1−tz and height, an offset side panel, a
                // lower sill in c2 with a c3 pinstripe, and curved and centre bands on
                // upward-facing surfaces. Each variant shifts the diagonal by 0.05.
                case 0:
                {
                    double vOff = varMod == 1 ? -0.05 : varMod == 2 ? 0.05 : 0.0;
                    double diagCenter = (1.0 - tz) * 0.82 + ty * 0.44 + vOff;
                    double diagSet = (1.0 - tz) * 0.62 - ty * 0.35 + vOff;
                    cFinal = Mezclar(cFinal, cVarPaint, Paso(diagCenter, 0.450, 0.0016) * (1.0 - Paso(diagCenter, 0.600, 0.0016)));
                    cFinal = Mezclar(cFinal, c2, Paso(diagCenter, 0.615, 0.0016));
                    cFinal = Mezclar(cFinal, c3, Franja(diagCenter, 0.580, 0.615, 0.0016));
                    cFinal = Mezclar(cFinal, c3, Franja(diagCenter, 0.556, 0.568, 0.0016));
                    cFinal = Mezclar(cFinal, c3, Franja(diagCenter, 0.538, 0.544, 0.0016));
                    { double inT = diagSet; if (diagCenter > 0.630 && Math.Abs(nx) > 0.35 && ty > 0.24 && ty < 0.72) { cFinal = Mezclar(cFinal, cVarPaint, Franja(inT, 0.220, 0.280, 0.0016)); cFinal = Mezclar(cFinal, c3, Franja(inT, 0.295, 0.312, 0.0016)); } }
                    cFinal = Mezclar(cFinal, c2, 1.0 - Paso(ty, 0.168, 0.0016));
                    cFinal = Mezclar(cFinal, c3, Franja(ty, 0.168, 0.184, 0.0016));
                    if (ny > 0.45 && tz > 0.58 && tz < 0.93) { double curvTrasera = 0.24 + (0.94 - tz) * 1.45; cFinal = Mezclar(cFinal, c2, Franja(cx, curvTrasera, curvTrasera + 0.065, 0.0016)); cFinal = Mezclar(cFinal, c3, Franja(cx, curvTrasera - 0.022, curvTrasera - 0.005, 0.0016)); }
                    if (ny > 0.55 && ty > 0.76) { cFinal = Mezclar(cFinal, c2, 1.0 - Paso(cx, 0.670, 0.0016)); cFinal = Mezclar(cFinal, c3, Franja(cx, 0.620, 0.648, 0.0016)); }
                    break;
                }
                // Style 1: slanted streaks from tz, ty and cx, with hatching on sides where the
                // streak value is under 0.13. The hatching uses the fractional part of tz·18 +
                // ty·12. Also an end panel where tz is at least 0.885, a sill, and roof stripes.
                case 1:
                {
                    double vOff2 = varMod == 1 ? 0.045 : varMod == 2 ? -0.045 : 0.0;
                    double streakOff = tz * 0.90 - ty * 0.54 + cx * 0.12 + vOff2;
                    cFinal = Mezclar(cFinal, c2, 1.0 - Paso(streakOff, 0.145, 0.0016));
                    cFinal = Mezclar(cFinal, c3, Franja(streakOff, 0.165, 0.230, 0.0016));
                    cFinal = Mezclar(cFinal, c2, Franja(streakOff, 0.248, 0.295, 0.0016));
                    cFinal = Mezclar(cFinal, c3, Franja(streakOff, 0.312, 0.332, 0.0016));
                    cFinal = Mezclar(cFinal, cVarPaint, Franja(streakOff, 0.348, 0.405, 0.0016));
                    if (streakOff < 0.13 && Math.Abs(nx) > 0.40 && ty > 0.3 && ty < 0.7) { double numeroRaya = (tz * 18.0 + ty * 12.0) % 1.0; if (numeroRaya < 0) numeroRaya += 1.0; cFinal = Mezclar(cFinal, c3, Franja(numeroRaya, 0.12, 0.32, 0.02) * 0.85); }
                    double nSide = Paso(tz, 0.885, 0.0016); cFinal = Mezclar(cFinal, c2, nSide * (1.0 - Paso(ty, 0.305, 0.0016))); cFinal = Mezclar(cFinal, c3, nSide * Franja(ty, 0.305, 0.324, 0.0016));
                    cFinal = Mezclar(cFinal, c2, 1.0 - Paso(ty, 0.135, 0.0016));
                    if (ny > 0.55 && ty > 0.76) { cFinal = Mezclar(cFinal, c2, 1.0 - Paso(cx, 0.700, 0.0016)); cFinal = Mezclar(cFinal, c3, Franja(cx, 0.240, 0.300, 0.0016)); cFinal = Mezclar(cFinal, c3, Franja(cx, 0.330, 0.355, 0.0016)); }
                    break;
                }
                // Style 2: upward or end-facing surfaces get centre stripes. Variant 0 gives twin
                // bands around cx, variant 1 an offset band on tx, and variant 2 a full centre
                // band.
                case 2:
                {
                    if (ny > 0.22 || Math.Abs(nz) > 0.42)
                    {
                        if (varMod == 0) { cFinal = Mezclar(cFinal, c2, Franja(cx, 0.022, 0.148, 0.0016)); cFinal = Mezclar(cFinal, c3, Franja(cx, 0.162, 0.184, 0.0016)); cFinal = Mezclar(cFinal, c3, Franja(cx, 0.194, 0.204, 0.0016)); }
                        else if (varMod == 1) { cFinal = Mezclar(cFinal, c2, Franja(tx, 0.320, 0.455, 0.0016)); cFinal = Mezclar(cFinal, c3, Franja(tx, 0.468, 0.506, 0.0016)); cFinal = Mezclar(cFinal, c2, Franja(tx, 0.518, 0.536, 0.0016)); cFinal = Mezclar(cFinal, c3, Franja(tx, 0.296, 0.308, 0.0016)); }
                        else { cFinal = Mezclar(cFinal, c2, 1.0 - Paso(cx, 0.145, 0.0016)); cFinal = Mezclar(cFinal, c3, Franja(cx, 0.160, 0.182, 0.0016)); cFinal = Mezclar(cFinal, c2, Franja(cx, 0.194, 0.208, 0.0016)); }
                    }
                    // A c3 cap where tz exceeds 0.942, limited to heights between 0.18 and 0.46.
                    if (tz > 0.935 && ty > 0.18 && ty < 0.46) cFinal = Mezclar(cFinal, c3, Paso(tz, 0.942, 0.0016));
                    // Side stripes that rise as tz falls below 0.26, by up to 0.143 at tz 0.
                    if (Math.Abs(nx) > 0.35) { double sheerOff = tz < 0.26 ? (0.26 - tz) * 0.55 : 0.0, tOffset = ty - sheerOff; cFinal = Mezclar(cFinal, c2, Franja(tOffset, 0.145, 0.230, 0.0016)); cFinal = Mezclar(cFinal, c3, Franja(tOffset, 0.242, 0.260, 0.0016)); cFinal = Mezclar(cFinal, c3, Franja(tOffset, 0.118, 0.133, 0.0016)); }
                    break;
                }
                // Style 3: two-tone split at height corte, which rises as tz falls. For variant 0
                // at tz 0.5, (0.5)^1.45 ≈ 0.366, so corte ≈ 0.265 + 0.139 = 0.404. Also
                // pinstripes, a side diagonal, and a tapered panel on upward faces.
                case 3:
                {
                    double baseCorte = varMod == 1 ? 0.31 : varMod == 2 ? 0.22 : 0.265;
                    // tz is clamped before the power so that the base of the power is never
                    // negative.
                    double caida = Math.Pow(Math.Clamp(1.0 - tz, 0, 1), 1.45);
                    double corte = baseCorte + 0.38 * caida;
                    cFinal = Mezclar(cFinal, c2, 1.0 - Paso(ty, corte, 0.0016));
                    cFinal = Mezclar(cFinal, c3, Franja(ty, corte, corte + 0.036, 0.0016));
                    cFinal = Mezclar(cFinal, c3, Franja(ty, corte + 0.048, corte + 0.060, 0.0016));
                    if (ty < corte - 0.01 && tz < 0.34 && Math.Abs(nx) > 0.35) { double diagTras = tz * 0.85 + ty * 0.65; cFinal = Mezclar(cFinal, c3, Franja(diagTras, 0.360, 0.390, 0.0016)); cFinal = Mezclar(cFinal, cBase, Franja(diagTras, 0.405, 0.422, 0.0016)); }
                    if (ny > 0.45 && tz > 0.58 && tz < 0.94) { double anchoCapo = 0.26 + (0.94 - tz) * 0.42; cFinal = Mezclar(cFinal, cVarPaint, 1.0 - Paso(cx, anchoCapo, 0.0016)); cFinal = Mezclar(cFinal, c3, Franja(cx, anchoCapo, anchoCapo + 0.022, 0.0016)); }
                    if (tz > 0.90 && ty < 0.20) cFinal = Mezclar(cFinal, c3, Paso(tz, 0.915, 0.0016) * (1.0 - Paso(ty, 0.145, 0.0016)));
                    break;
                }
                // Style 4: sill and roof bands, a side sweep, a corner block and a line on upward
                // faces.
                case 4:
                {
                    cFinal = Mezclar(cFinal, c2, 1.0 - Paso(ty, 0.155, 0.0016));
                    cFinal = Mezclar(cFinal, c3, Franja(ty, 0.155, 0.172, 0.0016));
                    if (ny > 0.46 && ty > 0.76) { cFinal = Mezclar(cFinal, c2, Paso(ty, 0.772, 0.0016)); cFinal = Mezclar(cFinal, c3, Franja(ty, 0.758, 0.772, 0.0016)); }
                    if (Math.Abs(nx) > 0.35)
                    {
                        // The sweep fades in above tz 0.05 and out at 0.80, growing as tz drops.
                        // At tz 0.3, altura is 0.38 and thickness is 0.0525. Variant 1 drops the
                        // upper pinstripe.
                        double tramo = Paso(tz, 0.05, 0.0016) * (1.0 - Paso(tz, 0.80, 0.0016));
                        double altura = 0.21 + (0.80 - tz) * 0.34;
                        double grosor = 0.015 + Math.Clamp(0.80 - tz, 0, 0.75) * 0.075;
                        cFinal = Mezclar(cFinal, c2, tramo * Franja(ty, altura, altura + grosor, 0.0016));
                        cFinal = Mezclar(cFinal, c3, tramo * Franja(ty, altura - 0.022, altura - 0.005, 0.0016));
                        if (varMod != 1) cFinal = Mezclar(cFinal, c3, tramo * Franja(ty, altura + grosor + 0.008, altura + grosor + 0.020, 0.0016));
                    }
                    if (tz > 0.83 && cx > 0.44 && ty > 0.16 && ty < 0.40) { double esquina = (tz - 0.83) * 1.6 + (cx - 0.44) * 0.6; cFinal = Mezclar(cFinal, c2, Paso(esquina, 0.18, 0.0016)); cFinal = Mezclar(cFinal, c3, Franja(esquina, 0.145, 0.18, 0.0016)); }
                    if (ny > 0.46 && tz > 0.60 && tz < 0.92) { double lineaCapo = 0.14 + (0.93 - tz) * 1.48; cFinal = Mezclar(cFinal, c3, Franja(cx, lineaCapo - 0.018, lineaCapo + 0.018, 0.0016)); cFinal = Mezclar(cFinal, c2, Franja(cx, lineaCapo + 0.028, lineaCapo + 0.075, 0.0016)); }
                    break;
                }
                // Default case, style 5: angular fields from several diagonal coordinates.
                // Overlapping masks are merged with Max so that they do not blend twice.
                default:
                {
                    double vOff5 = varMod == 1 ? 0.05 : varMod == 2 ? -0.05 : 0.0;
                    double noseOff = tz * 0.92 + ty * 0.58 + vOff5;
                    double backOff = tz * 0.70 - ty * 0.88 + cx * 0.22 + vOff5;
                    double backWedge = (1.0 - tz) * 0.65 + cx * 0.55 - ty * 0.30;
                    double backWedge2 = tz * 0.45 + ty * 0.95 - cx * 0.30;
                    // cV1 and cV2 are soft masks from 0 to 1. Their maximum sets how strongly the
                    // shifted base tone covers the pixel.
                    double cV1 = Paso(backWedge, 0.58, 0.0016) * (1.0 - Paso(backWedge2, 0.68, 0.0016));
                    double cV2 = (1.0 - Paso(backOff, 0.12, 0.0016)) * Paso(noseOff, 0.50, 0.0016);
                    cFinal = Mezclar(cFinal, cVarPaint, Math.Max(cV1, cV2));
                    { double c2Arr = (1.0 - Paso(noseOff, 0.55, 0.0016)) * Paso(ty, 0.14, 0.0016); double c2Apx = Paso(tz, 0.76, 0.0016) * (1.0 - Paso(ty, 0.35, 0.0016)) * Paso(cx, 0.34, 0.0016); cFinal = Mezclar(cFinal, c2, Math.Max(c2Arr, c2Apx)); }
                    { double c3Diag = (1.0 - Paso(backOff, -0.14, 0.0016)) * (1.0 - Paso(tz, 0.54, 0.0016)) * Paso(ty, 0.34, 0.0016); cFinal = Mezclar(cFinal, c3, c3Diag); }
                    cFinal = Mezclar(cFinal, c3, Franja(noseOff, 0.545, 0.570, 0.0016));
                    cFinal = Mezclar(cFinal, c3, Franja(noseOff, 0.582, 0.592, 0.0016));
                    cFinal = Mezclar(cFinal, c3, Franja(backOff, -0.155, -0.135, 0.0016) * (1.0 - Paso(tz, 0.62, 0.0016)));
                    cFinal = Mezclar(cFinal, c2, 1.0 - Paso(ty, 0.142, 0.0016));
                    cFinal = Mezclar(cFinal, c3, Franja(ty, 0.142, 0.158, 0.0016));
                    break;
                }
            }
            r = cFinal.R; g = cFinal.G; b = cFinal.B;
        }

        /// <summary>
        /// Builds a transparent overlay of chips, soot specks and sill grime. Intensity is clamped
        /// to 0–1, and values at 0.01 or below, like flagged UVs, return null. Unlike the livery,
        /// gaps are not dilated.
        /// </summary>
        public static BitmapSource GenerarCapaDesgaste24H(PiezaPintableKN5 pieza, int tamano, double intensidad, int semilla = 0)
        {
            // Intensity also scales each wear source inside the pixel function, so 0.5 roughly
            // halves its alpha.
            intensidad = Math.Clamp(intensidad, 0, 1);
            if (intensidad <= 0.01 || pieza == null || pieza.Mallas == null || pieza.Mallas.Count == 0 || pieza.UVDanadoOProtegido) return null;

            double bxMin = double.MaxValue, bxMax = double.MinValue, byMin = double.MaxValue, byMax = double.MinValue, bzMin = double.MaxValue, bzMax = double.MinValue;
            bool soloVisibles = pieza.Mallas.Any(m => m.EsVisible);
            foreach (var mesh in pieza.Mallas)
            {
                if (soloVisibles && !mesh.EsVisible) continue;
                var pos = mesh.Posiciones3D; var idx = mesh.Indices;
                if (pos == null || idx == null) continue;
                int numV = pos.Length / 3;
                for (int i = 0; i < idx.Length; i++) { int vi = idx[i]; if (vi >= numV) continue; double px = pos[vi * 3], py = pos[vi * 3 + 1], pz = pos[vi * 3 + 2]; if (double.IsNaN(px)||double.IsNaN(py)||double.IsNaN(pz)) continue; if (px < bxMin) bxMin = px; if (px > bxMax) bxMax = px; if (py < byMin) byMin = py; if (py > byMax) byMax = py; if (pz < bzMin) bzMin = pz; if (pz > bzMax) bzMax = pz; }
            }
            if (!(bxMin < bxMax && byMin < byMax && bzMin < bzMax)) return null;
            double xS = 1.0 / Math.Max(0.05, bxMax - bxMin), yS = 1.0 / Math.Max(0.05, byMax - byMin), zS = 1.0 / Math.Max(0.05, bzMax - bzMin);
            double umbralTri = pieza.TotalTriangulos > 30000 ? 0.12 : 0.22;

            int stride = tamano * 4;
            byte[] buf = new byte[tamano * stride];
            // Different seeds shift the noise field. For example, semilla 100 gives (100 % 97) ·
            // 1.37 = 4.11, and only 97 distinct shifts exist.
            double seedOff = Math.Abs(semilla) % 97 * 1.37;

            foreach (var mesh in pieza.Mallas)
            {
                if (soloVisibles && !mesh.EsVisible) continue;
                var uvs = mesh.UVs; var pos = mesh.Posiciones3D; var nrms = mesh.Normales3D; var idx = mesh.Indices;
                if (uvs == null || pos == null || nrms == null || idx == null) continue;
                int numVte = Math.Min(uvs.Length / 2, Math.Min(pos.Length / 3, nrms.Length / 3));
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    int a = idx[i], b = idx[i + 1], c = idx[i + 2];
                    if (a >= numVte || b >= numVte || c >= numVte) continue;
                    double su0 = uvs[a * 2], sv0 = uvs[a * 2 + 1], su1 = uvs[b * 2], sv1 = uvs[b * 2 + 1], su2 = uvs[c * 2], sv2 = uvs[c * 2 + 1];
                    if (double.IsNaN(su0) || double.IsNaN(sv0) || double.IsNaN(su1) || double.IsNaN(sv1) || double.IsNaN(su2) || double.IsNaN(sv2)) continue;

                    double ox = Math.Floor((su0 + su1 + su2) / 3.0), oy = Math.Floor((sv0 + sv1 + sv2) / 3.0);
                    su0 -= ox; su1 -= ox; su2 -= ox; sv0 -= oy; sv1 -= oy; sv2 -= oy;
                    if (Math.Abs(su0 - su1) > umbralTri || Math.Abs(su1 - su2) > umbralTri || Math.Abs(su2 - su0) > umbralTri || Math.Abs(sv0 - sv1) > umbralTri || Math.Abs(sv1 - sv2) > umbralTri || Math.Abs(sv2 - sv0) > umbralTri) continue;

                    double ax = su0 * (tamano - 1), ay = sv0 * (tamano - 1), bx = su1 * (tamano - 1), by = sv1 * (tamano - 1), cx = su2 * (tamano - 1), cy = sv2 * (tamano - 1);
                    double area2 = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
                    if (Math.Abs(area2) < 0.01) continue;
                    int ia = a, ib = b, ic = c;
                    if (area2 < 0) { ib = c; ic = b; double t = cx; cx = bx; bx = t; t = cy; cy = by; by = t; area2 = -area2; }
                    double invA = 1.0 / area2;

                    double wxA = pos[ia * 3], wyA = pos[ia * 3 + 1], wzA = pos[ia * 3 + 2];
                    double wxB = pos[ib * 3], wyB = pos[ib * 3 + 1], wzB = pos[ib * 3 + 2];
                    double wxC = pos[ic * 3], wyC = pos[ic * 3 + 1], wzC = pos[ic * 3 + 2];
                    double nxA = (wxA - bxMin) * xS, nyA = (wyA - byMin) * yS, nzA = (wzA - bzMin) * zS;
                    double nxB = (wxB - bxMin) * xS, nyB = (wyB - byMin) * yS, nzB = (wzB - bzMin) * zS;
                    double nxC = (wxC - bxMin) * xS, nyC = (wyC - byMin) * yS, nzC = (wzC - bzMin) * zS;
                    double nmA = nrms[ia * 3], nmAy = nrms[ia * 3 + 1], nmAz = nrms[ia * 3 + 2];
                    double nmB = nrms[ib * 3], nmBy = nrms[ib * 3 + 1], nmBz = nrms[ib * 3 + 2];
                    double nmC = nrms[ic * 3], nmCy = nrms[ic * 3 + 1], nmCz = nrms[ic * 3 + 2];

                    int minX = Math.Clamp((int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))), 0, tamano - 1), maxX = Math.Clamp((int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))), 0, tamano - 1);
                    int minY = Math.Clamp((int)Math.Floor(Math.Min(ay, Math.Min(by, cy))), 0, tamano - 1), maxY = Math.Clamp((int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))), 0, tamano - 1);
                    for (int py = minY; py <= maxY; py++)
                    {
                        int rowI = py * stride;
                        double fy = py + 0.5;
                        for (int px = minX; px <= maxX; px++)
                        {
                            double fx = px + 0.5;
                            double e0 = (bx - ax) * (fy - ay) - (by - ay) * (fx - ax), e1 = (cx - bx) * (fy - by) - (cy - by) * (fx - bx), e2 = (ax - cx) * (fy - cy) - (ay - cy) * (fx - cx);
                            if (e0 < -0.001 || e1 < -0.001 || e2 < -0.001) continue;
                            double ba = e1 * invA, bb = e2 * invA, bc = e0 * invA;
                            double tx = ba * nxA + bb * nxB + bc * nxC, ty = ba * nyA + bb * nyB + bc * nyC, tz = ba * nzA + bb * nzB + bc * nzC;
                            double nnx = ba * nmA + bb * nmB + bc * nmC, nny = ba * nmAy + bb * nmBy + bc * nmCy, nnz = ba * nmAz + bb * nmBz + bc * nmCz;

                            EvaluarPixelDesgaste24H(tx, ty, tz, nnx, nny, nnz, intensidad, seedOff, out byte r, out byte g, out byte blu, out byte alpha);
                            // Texels whose alpha is 2 or less are left untouched.
                            if (alpha <= 2) continue;
                            int dp = rowI + px * 4;
                            // Where triangles overlap in UV, the stronger wear is kept.
                            if (alpha > buf[dp + 3]) { buf[dp + 0] = blu; buf[dp + 1] = g; buf[dp + 2] = r; buf[dp + 3] = alpha; }
                        }
                    }
                }
            }

            var bmp = BitmapSource.Create(tamano, tamano, 96, 96, PixelFormats.Bgra32, null, buf, stride);
            bmp.Freeze(); return bmp;
        }

        /// <summary>
        /// Sine-based hash that returns the fractional part, a value in [0,1). The same inputs
        /// always give the same value, so overlays are repeatable.
        /// </summary>
        private static double RuidoHash3D(double x, double y, double z) { double h = Math.Sin(x * 12.9898 + y * 78.233 + z * 37.719) * 43758.5453; return h - Math.Floor(h); }
        /// <summary>
        /// Value noise: hashes at the four lattice corners around (x,y), blended with smoothstep
        /// weights. The result stays within [0,1] and is continuous across cells.
        /// </summary>
        private static double RuidoSuave2D(double x, double y)
        {
            double ix = Math.Floor(x), iy = Math.Floor(y), fx = x - ix, fy = y - iy;
            double ux = fx * fx * (3 - 2 * fx), uy = fy * fy * (3 - 2 * fy);
            double p0 = RuidoHash3D(ix, iy, 1), p1 = RuidoHash3D(ix + 1, iy, 1), p2 = RuidoHash3D(ix, iy + 1, 1), p3 = RuidoHash3D(ix + 1, iy + 1, 1);
            return p0 + (p1 - p0) * ux + (p2 - p0) * uy + (p0 - p1 - p2 + p3) * ux * uy;
        }

        /// <summary>
        /// Combines three wear sources into one colour and alpha: chips low on the body and on
        /// exposed sides, specks in a high-tz low zone, and grime on low-tz sills.
        /// </summary>
        private static void EvaluarPixelDesgaste24H(double tx, double ty, double tz, double nx, double ny, double nz, double intensidad, double seed, out byte r, out byte g, out byte b, out byte a)
        {
            double gNoise = RuidoSuave2D(tz * 14.0 + seed, ty * 18.0 + tx * 9.0) * 0.65 + RuidoSuave2D(tz * 42.0 + seed, ty * 48.0 + tx * 24.0) * 0.35;

            // The low-body weight is 1 at ty 0, falls off quadratically and reaches 0 at ty 0.36.
            // For example, at ty 0.18 it is 0.25.
            double bajos = Math.Clamp((0.36 - ty) / 0.36, 0, 1); bajos = bajos * bajos;
            double centralInf = Math.Exp(-Math.Pow((tz - 0.6) / 0.14, 2)) * Math.Clamp((0.52 - ty) / 0.52, 0, 1);
            double perfilosSup = Math.Exp(-Math.Pow((tz - 0.16) / 0.12, 2)) * Math.Clamp((0.46 - ty) / 0.46, 0, 1);
            double expoLateral = Math.Clamp(Math.Abs(nx) * 1.15, 0, 1);
            double chipMask = bajos * 0.85 + (centralInf * 0.55 + perfilosSup * 0.50) * expoLateral;
            double desgaste = chipMask * gNoise * intensidad;

            // The soot region grows toward tz 1 and toward the bottom.
            double exhaustZone = Math.Clamp((tz - 0.68) / 0.32, 0, 1) * Math.Clamp((0.68 - ty) / 0.68, 0, 1);
            double gNoise2 = RuidoSuave2D(tx * 85.0 + seed, tz * 28.0 + ty * 65.0);
            double gNoise3 = RuidoSuave2D(tx * 150.0 + seed, tz * 95.0 + ty * 130.0);
            // Speck threshold: 0.84 at zero intensity and 0.66 at full intensity. Both noise
            // fields must pass for a speck to appear.
            double umbralEscape = 0.84 - intensidad * 0.18;
            double exhaustAlpha = 0;
            if (gNoise2 > umbralEscape && gNoise3 > 0.52) exhaustAlpha = Math.Clamp((gNoise2 - umbralEscape) / 0.16, 0, 1) * Math.Max(exhaustZone * 1.15, centralInf * expoLateral * 0.85) * intensidad;

            // The sill weight is highest at tz 0 and low ty. Surfaces with nz below −0.15 get full
            // strength; others get 45%.
            double saltLateral = Math.Clamp((0.14 - tz) / 0.14, 0, 1) * Math.Clamp((0.58 - ty) / 0.58, 0, 1);
            double lateralFleck = RuidoSuave2D(tx * 22.0 + seed, ty * 26.0 + tz * 18.0);
            double sillsAlpha = saltLateral * (nz < -0.15 ? 1.0 : 0.45) * lateralFleck * intensidad * 0.92;

            // Total alpha is capped at 0.88, and below 0.025 the texel stays fully transparent.
            double finalAlpha = Math.Clamp(desgaste * 0.72 + exhaustAlpha * 0.92 + sillsAlpha * 0.85, 0, 0.88);
            if (finalAlpha < 0.025) { r = g = b = 0; a = 0; return; }

            // The colour moves from brownish grey (74,66,56) to near-black (22,21,20) as soot and
            // grime outweigh chips. Alpha 0.5 becomes byte 127.
            double exRatio = Math.Clamp((exhaustAlpha * 1.2 + sillsAlpha) / Math.Max(0.01, desgaste + exhaustAlpha + sillsAlpha), 0, 1);
            r = (byte)(74 + (-52) * exRatio); g = (byte)(66 + (-45) * exRatio); b = (byte)(56 + (-36) * exRatio); a = (byte)(finalAlpha * 255);
        }

        /// <summary>
        /// Grows opaque areas into fully transparent neighbours by one pixel per pass. Every pass
        /// reads a snapshot, so growth never compounds within a pass. The outermost rows and
        /// columns are not processed.
        /// </summary>
        private static void DilatarBordesTransparentes(byte[] buf, int tam, int pasadas)
        {
            int stride = tam * 4;
            byte[] temp = new byte[buf.Length];
            for (int p = 0; p < pasadas; p++)
            {
                Buffer.BlockCopy(buf, 0, temp, 0, buf.Length);
                for (int y = 1; y < tam - 1; y++)
                {
                    int rowI = y * stride;
                    for (int x = 1; x < tam - 1; x++)
                    {
                        int dp = rowI + x * 4;
                        // Only fully transparent texels are filled. Partly transparent ones stay
                        // as they are.
                        if (temp[dp + 3] != 0) continue;
                        int[] vecinos = { dp - 4, dp + 4, dp - stride, dp + stride };
                        for (int v = 0; v < vecinos.Length; v++)
                        {
                            int sp = vecinos[v];
                            // Takes colour from the first neighbour with alpha 255, checking left,
                            // right, up, then down.
                            if (temp[sp + 3] == 255) { buf[dp] = temp[sp]; buf[dp + 1] = temp[sp + 1]; buf[dp + 2] = temp[sp + 2]; buf[dp + 3] = 255; break; }
                        }
                    }
                }
            }
        }
    }
}
