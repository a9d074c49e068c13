using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;

namespace DashboardSimRacing
{
    /// <summary>
    /// Stateless static helper: the only shared value is the cache folder path, so every method can
    /// be called from any thread that may touch the frozen bitmaps it returns.
    /// </summary>
    public static class EditorSkinsPlantillas
    {
        /// <summary>
        /// Fixed folder under the roaming application-data directory;
        /// GuardarPlantillaEnCacheConCapas creates it on demand and ObtenerRutaCache builds every
        /// cached file name inside it.
        /// </summary>
        private static readonly string CarpetaCache = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FENSAVEXStudioPro", "SkinTemplatesCache");

        /// <summary>
        /// Returns only the base image of the layered load, so it throws the same exceptions as
        /// CargarPSDConCapas for a missing, unsupported or unreadable file.
        /// </summary>
        public static BitmapSource CargarPSD(string ruta) => CargarPSDConCapas(ruta)?.ImagenBase;

        /// <summary>
        /// Carries the separated template images; any image the source did not provide is null.
        /// </summary>
        public class ResultadoPlantillaCapas
        {
            /// <summary>
            /// Paintable base; in a successful load it is never null.
            /// </summary>
            public BitmapSource ImagenBase { get; set; }
            /// <summary>
            /// Layers drawn above the paint (Destino 2), or null when none rendered.
            /// </summary>
            public BitmapSource ImagenDetallesSuperior { get; set; }
            /// <summary>
            /// UV line overlay (Destino 3), or null when no wireframe layer produced a pixel.
            /// </summary>
            public BitmapSource ImagenWireframeUV { get; set; }
            /// <summary>
            /// Region colours on an opaque black canvas (Destino 5); alpha is forced to 255 before
            /// the bitmap is created.
            /// </summary>
            public BitmapSource ImagenRegionMap { get; set; }
            /// <summary>
            /// True only when details or wireframe exist; a region map alone leaves it false.
            /// </summary>
            public bool TieneCapasSeparadas { get; set; }
        }

        /// <summary>
        /// Throws FileNotFoundException for a blank or missing path. Tries the layer-by-layer split
        /// first and, if it returns null, returns no base or throws, falls back to the composite
        /// reader, whose own exceptions then reach the caller.
        /// </summary>
        public static ResultadoPlantillaCapas CargarPSDConCapas(string ruta)
        {
            if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta))
                throw new FileNotFoundException("No se encontró la plantilla PSD.", ruta);

            // Any failure during layer parsing (truncated data, bad lengths, decoding errors) is
            // swallowed here so the composite path still gets a chance.
            try
            {
                var resultado = IntentarCargarPSDPorCapas(ruta);
                // A null result means the file did not fit the layered rules (not RGB, too few
                // layers, no base, nothing extra to separate, base too sparse).
                if (resultado?.ImagenBase != null)
                {
                    return resultado;
                }
            }
            catch
            {
                // Si el análisis por capas falla, se usa la vista compuesta del documento
            }

            // Composite fallback: only a base image, with no separated layers.
            return new ResultadoPlantillaCapas
            {
                ImagenBase = CargarPSDCompuesto(ruta),
                ImagenDetallesSuperior = null,
                ImagenWireframeUV = null,
                ImagenRegionMap = null,
                TieneCapasSeparadas = false
            };
        }

        /// <summary>
        /// One channel entry from a layer record: its PSD channel id and the byte length of its
        /// data, including the compression word. The length is what lets the second pass skip to
        /// the next channel whatever the decoder read.
        /// </summary>
        private class InfoCanalPSD
        {
            /// <summary>
            /// PSD channel ids used here: 0, 1, 2 for red, green and blue, -1 for transparency, -2
            /// for the layer mask and -3 for the real user mask.
            /// </summary>
            public short Id;
            /// <summary>
            /// Stored as long so PSB's 64-bit lengths fit.
            /// </summary>
            public long Longitud;
        }

        /// <summary>
        /// One layer record plus the values worked out from it. Bounds are document pixels with
        /// Right and Bottom exclusive. Destino, set by the classification passes, is 0 for skipped,
        /// 1 base, 2 details, 3 UV wireframe, 4 exterior mask and 5 region map.
        /// </summary>
        private class InfoCapaPSD
        {
            /// <summary>
            /// Read in the record's order: top, left, bottom, right.
            /// </summary>
            public int Top, Left, Bottom, Right;
            /// <summary>
            /// Filled in record order, which is also the order the channel data appears in the
            /// file.
            /// </summary>
            public List<InfoCanalPSD> Canales = new List<InfoCanalPSD>();
            /// <summary>
            /// Four ASCII characters, some with a trailing space such as "mul " and "div ", so
            /// comparisons must keep that space.
            /// </summary>
            public string BlendKey = "norm";
            /// <summary>
            /// Layer opacity 0–255; divided by 255 wherever it is used.
            /// </summary>
            public byte Opacidad = 255;
            /// <summary>
            /// 0 marks a normal or clip-base layer; 1 marks a layer clipped to the layer below,
            /// which drives the clipping-group state in the render pass.
            /// </summary>
            public byte Clipping = 0;
            /// <summary>
            /// Bit 0x02 set means the layer is hidden, as Visible reads it.
            /// </summary>
            public byte Flags = 0;
            /// <summary>
            /// Pascal name first, replaced by the Unicode name when a luni block is present.
            /// </summary>
            public string Nombre = "";
            /// <summary>
            /// Section type from an lsct or lsdk block: 0 normal layer, 1 or 2 folder start, 3
            /// folder divider.
            /// </summary>
            public int SectionType = 0;
            
            // Atributos de Máscara local (UV Mask / Disable for Export)
            public bool TieneBloqueMascara = false;
            /// <summary>
            /// Rectangle of the -2 mask channel in document coordinates; MaskAncho and MaskAlto
            /// size its decode buffer.
            /// </summary>
            public int MaskTop, MaskLeft, MaskBottom, MaskRight;
            /// <summary>
            /// Value used for pixels outside the mask rectangle or when no mask data was decoded.
            /// </summary>
            public byte MaskDefaultColor = 255;
            /// <summary>
            /// Mask flag bit 0x02; a disabled mask is ignored by EvaluarMascaraPixel.
            /// </summary>
            public bool MaskDesactivada = false;
            /// <summary>
            /// Mask flag bit 0x04; inverted masks are read as 255 minus the stored value.
            /// </summary>
            public bool MaskInvertida = false;
            
            /// <summary>
            /// Clamped so empty or reversed bounds give 0, e.g. Left 10 and Right 5 give width 0
            /// rather than -5; callers treat 0 as "no pixel data".
            /// </summary>
            public int Ancho => Math.Max(0, Right - Left);
            public int Alto => Math.Max(0, Bottom - Top);
            /// <summary>
            /// Only the layer's own flag; parent folders are taken into account later in
            /// EfectivamenteVisible.
            /// </summary>
            public bool Visible => (Flags & 0x02) == 0;
            /// <summary>
            /// Mask channel dimensions, clamped to 0 the same way as the layer bounds.
            /// </summary>
            public int MaskAncho => Math.Max(0, MaskRight - MaskLeft);
            public int MaskAlto => Math.Max(0, MaskBottom - MaskTop);

            // Máscara real de la capa
            public bool TieneRealMascara = false;
            /// <summary>
            /// Rectangle of the -3 channel, read only when the mask block is long enough to hold
            /// the real-mask fields.
            /// </summary>
            public int RealMaskTop, RealMaskLeft, RealMaskBottom, RealMaskRight;
            public byte RealMaskDefaultColor = 255;
            public bool RealMaskDesactivada = false;
            public bool RealMaskInvertida = false;
            /// <summary>
            /// Size of the -3 channel buffer; 0 means no real-mask data is decoded.
            /// </summary>
            public int RealMaskAncho => Math.Max(0, RealMaskRight - RealMaskLeft);
            public int RealMaskAlto => Math.Max(0, RealMaskBottom - RealMaskTop);

            // Colores sólidos (SoCo) y superposiciones de color (lfx2)
            public bool TieneSoCo = false;
            /// <summary>
            /// Solid colour parsed from a SoCo descriptor; when TieneSoCo is set this colour
            /// replaces the pixel RGB in ComponerCapaEnBuffer.
            /// </summary>
            public byte SoCoR, SoCoG, SoCoB;
            /// <summary>
            /// Set only for an enabled colour-overlay effect whose opacity is above 0.02.
            /// </summary>
            public bool TieneColorOverlay = false;
            public byte OverlayR, OverlayG, OverlayB;
            /// <summary>
            /// Overlay weight 0–1, used as a linear mix between layer colour and overlay colour.
            /// </summary>
            public double OverlayOpacidad = 1.0;

            // Árbol de agrupaciones y propagación de capas
            public bool EnCarpetaRegion = false;
            /// <summary>
            /// Own visibility combined with the enclosing folders; folder and divider records
            /// themselves are set to false.
            /// </summary>
            public bool EfectivamenteVisible = true;
            /// <summary>
            /// Layer opacity times the opacity of enclosing folders, except folders named as region
            /// folders.
            /// </summary>
            public double OpacidadEfectiva = 1.0;
            /// <summary>
            /// Folder names and the layer name joined with " / ", lowercased later for the name
            /// tests.
            /// </summary>
            public string RutaCompleta = "";

            // Destino lógico calculado
            public int Destino = 0;
        }

        /// <summary>
        /// Returns null whenever the document does not fit the layered model, so the caller can
        /// fall back to the composite. Exceptions from short reads are left to the caller. Parsing,
        /// group propagation, classification and channel rendering run in this order because
        /// rendering needs each layer's Destino before its channel data is reached in the file.
        /// </summary>
        private static ResultadoPlantillaCapas IntentarCargarPSDPorCapas(string ruta)
        {
            // The reader relies on FileStream positioning, so every skip below is done by moving
            // fs.Position or Seek rather than reading into buffers.
            using var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var br = new BinaryReader(fs);

            // A file without the 8BPS signature is not a PSD at all; returning null sends it to
            // the composite reader, which then throws a clear error.
            var firma = br.ReadBytes(4);
            if (firma.Length < 4 || Encoding.ASCII.GetString(firma) != "8BPS") return null;

            // Version 1 is PSD and version 2 is PSB; PSB widens several lengths to 64 bits.
            ushort version = LeerUInt16BE(br);
            if (version != 1 && version != 2) return null;
            bool esPSB = version == 2;

            // Skips the six reserved header bytes.
            fs.Seek(6, SeekOrigin.Current);
            // The document channel count is not needed for the layer path.
            _ = LeerUInt16BE(br);
            // The header stores height before width.
            int height = unchecked((int)LeerUInt32BE(br));
            int width = unchecked((int)LeerUInt32BE(br));
            ushort depth = LeerUInt16BE(br);
            ushort colorMode = LeerUInt16BE(br);

            // Documents above 16384 on a side are left to the composite reader.
            if (width <= 0 || height <= 0 || width > 16384 || height > 16384) return null;
            // Only RGB (mode 3) at 8 or 16 bits per channel is split into layers; other modes fall
            // back to the composite.
            if (colorMode != 3 || (depth != 8 && depth != 16)) return null;

            // Tabla de color
            uint colorLen = LeerUInt32BE(br);
            // The colour table has no use for RGB documents, so it is skipped by its declared
            // length.
            if (colorLen > 0) fs.Seek(colorLen, SeekOrigin.Current);

            // Recursos
            uint imgResLen = LeerUInt32BE(br);
            // Image resources are skipped whole by their length.
            if (imgResLen > 0) fs.Seek(imgResLen, SeekOrigin.Current);

            // Capas y grupos
            ulong lmLen = esPSB ? LeerUInt64BE(br) : LeerUInt32BE(br);
            // A layer-and-mask section shorter than 16 bytes cannot hold a usable layer list.
            if (lmLen < 16) return null;
            // End of the layer-and-mask section; channel data running past it makes the whole
            // split fail.
            long lmEnd = fs.Position + (long)lmLen;

            ulong lyrLen = esPSB ? LeerUInt64BE(br) : LeerUInt32BE(br);
            // Must at least hold the layer count.
            if (lyrLen < 6) return null;

            // A negative count only flags that the merged image has transparency; the absolute
            // value is the number of records.
            short layerCountSigned = LeerInt16BE(br);
            int layerCount = Math.Abs(layerCountSigned);
            // A single layer gives nothing to separate, and more than 800 records is treated as
            // outside what this reader handles.
            if (layerCount < 2 || layerCount > 800) return null;

            var capas = new List<InfoCapaPSD>(layerCount);
            // In PSB files these additional-info keys carry 8-byte lengths; all other keys keep
            // 4-byte lengths.
            var longSectionKeys = new HashSet<string>(StringComparer.Ordinal) {
                "LMsk", "Lr16", "Lr32", "Layr", "Mt16", "Mt32", "Mtrn", "Alph", "FMsk", "lnk2", "FEid", "FXid", "PxSD"
            };

            // First pass reads every layer record back to back; when it ends, the stream sits at
            // the start of the first layer's channel data.
            for (int i = 0; i < layerCount; i++)
            {
                var capa = new InfoCapaPSD
                {
                    Top = LeerInt32BE(br),
                    Left = LeerInt32BE(br),
                    Bottom = LeerInt32BE(br),
                    Right = LeerInt32BE(br)
                };

                // Channel count followed by one (id, length) pair per channel; PSB lengths are 8
                // bytes.
                ushort ch = LeerUInt16BE(br);
                for (int c = 0; c < ch; c++)
                {
                    short chId = LeerInt16BE(br);
                    long chLen = (long)(esPSB ? LeerUInt64BE(br) : LeerUInt32BE(br));
                    capa.Canales.Add(new InfoCanalPSD { Id = chId, Longitud = chLen });
                }

                // Each record must carry the 8BIM blend signature; anything else means the parse
                // is out of step, so the split is abandoned.
                if (Encoding.ASCII.GetString(br.ReadBytes(4)) != "8BIM") return null;

                // Kept raw, including trailing spaces, for the blend-mode comparisons.
                capa.BlendKey = Encoding.ASCII.GetString(br.ReadBytes(4));
                capa.Opacidad = br.ReadByte();
                capa.Clipping = br.ReadByte();
                // Only bit 0x02 (hidden) is used later.
                capa.Flags = br.ReadByte();
                br.ReadByte(); // padding

                // Length of the record's extra data (mask, blending ranges, name and tagged
                // blocks).
                uint extraLen = LeerUInt32BE(br);
                // Every exit from the extra-data parsing ends by jumping to this offset, so a
                // block the reader does not understand cannot shift the next record.
                long extraEnd = fs.Position + extraLen;

                // Máscara / clipping local (Mask / Disable for Export / UV Mask)
                uint maskLen = LeerUInt32BE(br);
                // End of the mask block; the reader always returns here whatever fields it
                // consumed.
                long maskEnd = fs.Position + maskLen;
                // 20 bytes hold the mask rectangle, default colour and flags; a shorter block
                // means no layer mask.
                if (maskLen >= 20)
                {
                    capa.TieneBloqueMascara = true;
                    capa.MaskTop = LeerInt32BE(br);
                    capa.MaskLeft = LeerInt32BE(br);
                    capa.MaskBottom = LeerInt32BE(br);
                    capa.MaskRight = LeerInt32BE(br);
                    capa.MaskDefaultColor = br.ReadByte();
                    // Flags byte: 0x02 disabled, 0x04 inverted, 0x10 optional parameters follow.
                    byte maskFlags = br.ReadByte();
                    capa.MaskDesactivada = (maskFlags & 0x02) != 0;
                    capa.MaskInvertida = (maskFlags & 0x04) != 0;

                    // Bloque de máscara real
                    if (maskLen >= 36)
                    {
                        // With flag 0x10 a parameter byte lists which optional density and feather
                        // values follow; each set bit means a value of 1 or 8 bytes to skip.
                        bool flagReal = (maskFlags & 0x10) != 0;
                        if (flagReal)
                        {
                            if (fs.Position < maskEnd)
                            {
                                byte maskParams = br.ReadByte();
                                if ((maskParams & 0x01) != 0) fs.Position += 1; // Density
                                if ((maskParams & 0x02) != 0) fs.Position += 8; // Feather
                                if ((maskParams & 0x04) != 0) fs.Position += 1; // VectorMaskDensity
                                if ((maskParams & 0x08) != 0) fs.Position += 8; // VectorMaskFeather
                            }
                        }
                        // The real mask needs 18 bytes: flags, default colour and four 32-bit
                        // bounds. The position check keeps a short block from reading past
                        // maskEnd.
                        if (fs.Position + 18 <= maskEnd)
                        {
                            byte realFlags = br.ReadByte();
                            byte realColorDef = br.ReadByte();
                            int rTop = LeerInt32BE(br), rLeft = LeerInt32BE(br), rBottom = LeerInt32BE(br), rRight = LeerInt32BE(br);
                            capa.TieneRealMascara = true;
                            capa.RealMaskDesactivada = (realFlags & 0x02) != 0;
                            capa.RealMaskInvertida = (realFlags & 0x04) != 0;
                            capa.RealMaskDefaultColor = realColorDef;
                            capa.RealMaskTop = rTop;
                            capa.RealMaskLeft = rLeft;
                            capa.RealMaskBottom = rBottom;
                            capa.RealMaskRight = rRight;
                        }
                    }
                }
                // Realigns to the end of the mask block, covering both unread padding and blocks
                // under 20 bytes.
                fs.Position = maskEnd;

                // Rangos de mezcla (Blending Ranges)
                uint blendLen = LeerUInt32BE(br);
                // Blending ranges play no part here and are skipped by their length.
                fs.Position += blendLen;

                byte nameLen = br.ReadByte();
                byte[] nameBytes = br.ReadBytes(nameLen);
                // Pascal string name, decoded as UTF-8; a luni block later in the record can
                // replace it.
                capa.Nombre = Encoding.UTF8.GetString(nameBytes);
                
                // The name field (length byte plus text) is padded to a multiple of 4. For nameLen
                // 5 the field is 6 bytes, so 2 padding bytes follow; for nameLen 3 it is exactly 4
                // and no padding follows.
                int pad = (4 - ((1 + nameLen) % 4)) % 4;
                if (pad > 0) fs.Position += pad;

                // Tagged blocks each start with a 12-byte header (signature, key, length); fewer
                // bytes left means the list is over.
                while (fs.Position + 12 <= extraEnd)
                {
                    string sig = Encoding.ASCII.GetString(br.ReadBytes(4));
                    // An unknown signature ends block parsing; the jump to extraEnd afterwards
                    // keeps the record boundary right.
                    if (sig != "8BIM" && sig != "8B64") break;

                    string key = Encoding.ASCII.GetString(br.ReadBytes(4));
                    // Only keys in longSectionKeys use 64-bit lengths, and only in PSB files.
                    long len = (long)(esPSB && longSectionKeys.Contains(key) ? LeerUInt64BE(br) : LeerUInt32BE(br));
                    // Start of the next block, worked out before the block is read, so partial
                    // reads inside it cannot misplace the stream.
                    long next = fs.Position + len;
                    // A block that claims to run past the record ends parsing of this record.
                    if (next > extraEnd) break;

                    // Both keys carry the section type as their first 32-bit value.
                    if (key == "lsct" || key == "lsdk")
                    {
                        if (len >= 4) capa.SectionType = LeerInt32BE(br);
                    }
                    else if (key == "luni" && len >= 4)
                    {
                        // Unicode name: a count of UTF-16 code units followed by big-endian text.
                        uint charCount = LeerUInt32BE(br);
                        // Reads only when the stated text fits inside the block; e.g. len 20
                        // allows up to 8 characters.
                        if (charCount > 0 && charCount * 2 <= (len - 4))
                        {
                            byte[] uniBytes = br.ReadBytes((int)charCount * 2);
                            // Trailing NUL characters are removed because some names include a
                            // terminator in the count.
                            capa.Nombre = Encoding.BigEndianUnicode.GetString(uniBytes).TrimEnd('\0');
                        }
                    }
                    else if (key == "SoCo" && len >= 24 && len <= 4096)
                    {
                        // The whole descriptor (24 to 4096 bytes) is read and searched for its RGB
                        // keys rather than parsed structurally.
                        byte[] solidData = br.ReadBytes((int)len);
                        // If the descriptor lacks any of the three colour keys the layer keeps its
                        // pixel colours.
                        if (ExtraerColorDescriptorPSD(solidData, 0, solidData.Length, out byte r, out byte g, out byte b))
                        {
                            capa.TieneSoCo = true;
                            capa.SoCoR = r;
                            capa.SoCoG = g;
                            capa.SoCoB = b;
                        }
                    }
                    else if (key == "lfx2" && len >= 32 && len <= 65536)
                    {
                        // Effects descriptor between 32 and 65536 bytes; only a colour-overlay
                        // entry is pulled out of it.
                        byte[] lfxData = br.ReadBytes((int)len);
                        if (ExtraerColorOverlayLfx2(lfxData, out byte r, out byte g, out byte b, out double op))
                        {
                            capa.TieneColorOverlay = true;
                            capa.OverlayR = r;
                            capa.OverlayG = g;
                            capa.OverlayB = b;
                            capa.OverlayOpacidad = op;
                        }
                    }

                    // Blocks of odd length are padded to an even size, but the extra byte is
                    // counted only if it still lies inside the record.
                    if ((len & 1) == 1 && fs.Position + 1 <= extraEnd) next++;
                    fs.Position = next;
                }
                // Whatever the loop did, the next record starts at extraEnd.
                fs.Position = extraEnd;
                capas.Add(capa);
            }

            // Propagar estado visible de los grupos (Groups) y de carpetas UV de región
            var pilaGrupos = new Stack<(string Nombre, bool Visible, double Opacidad)>();
            // Walks the records from last to first, so a folder start (type 1 or 2) is pushed
            // before the layers it holds are visited and its divider (type 3) pops it afterwards.
            // The stack thus always holds the chain of enclosing folders for the current layer.
            for (int i = capas.Count - 1; i >= 0; i--)
            {
                var c = capas[i];
                if (c.SectionType == 1 || c.SectionType == 2) // OpenFolder / ClosedFolder
                {
                    // Each stack entry keeps the folder's name, own visibility and opacity 0–1.
                    pilaGrupos.Push((c.Nombre ?? "", c.Visible, c.Opacidad / 255.0));
                    // Folder records carry no pixels and must not be classified.
                    c.EfectivamenteVisible = false;
                }
                else if (c.SectionType == 3) // BoundingSectionDivider
                {
                    // A divider with no open folder is ignored rather than unbalancing the stack.
                    if (pilaGrupos.Count > 0) pilaGrupos.Pop();
                    c.EfectivamenteVisible = false;
                }
                else
                {
                    // visPadres counts every hidden ancestor; visPadresFinal skips region folders
                    // so that a hidden region folder does not hide the region layers inside it.
                    bool visPadres = true;
                    bool visPadresFinal = true;
                    bool enRegion = false;
                    // Product of ancestor opacities, leaving out region folders.
                    double opPadres = 1.0;
                    var pathParts = new List<string>();
                    // A Stack enumerates from the top, so Reverse yields the outermost folder
                    // first, which gives the path in reading order.
                    foreach (var p in pilaGrupos.Reverse())
                    {
                        // Matches a folder named "region", "regions", "region map" or "regionmap"
                        // after trimming and lowercasing, e.g. "Region Map" matches but "Regions
                        // 2" does not.
                        if (Regex.IsMatch((p.Nombre ?? "").Trim().ToLowerInvariant(), @"^region(s|\s*map)?$"))
                        {
                            enRegion = true;
                        }
                        else
                        {
                            if (!p.Visible) visPadresFinal = false;
                            opPadres *= p.Opacidad;
                        }
                        // The plain visibility chain includes region folders, for layers that are
                        // not in a region folder.
                        if (!p.Visible) visPadres = false;
                        if (!string.IsNullOrWhiteSpace(p.Nombre)) pathParts.Add(p.Nombre);
                    }
                    // The layer's own name always closes the path, even when empty.
                    pathParts.Add(c.Nombre ?? "");
                    c.EnCarpetaRegion = enRegion;
                    // Region layers use the chain that ignores region folders; every other layer
                    // uses the full chain.
                    c.EfectivamenteVisible = c.Visible && (enRegion ? visPadresFinal : visPadres);
                    // e.g. layer opacity 204 inside a folder at 50 % gives 0.8 × 0.5 = 0.4.
                    c.OpacidadEfectiva = (c.Opacidad / 255.0) * opPadres;
                    // Folders with blank names are left out, so a layer "Stripes" inside "Design"
                    // gets the path "Design / Stripes".
                    c.RutaCompleta = string.Join(" / ", pathParts);
                }
            }

            // Clasificar cada capa según su destino
            int iBase = -1;
            // Index of the last layer marked as exterior mask; only used to know whether such a
            // mask exists.
            int iMascaraExterior = -1;

            // First classification pass, in priority order: region-folder layers, other
            // region-named layers, wireframe layers, then only visible layers for the exterior
            // mask and the first base-named layer. Anything left stays 0 for the passes below.
            for (int i = 0; i < capas.Count; i++)
            {
                var c = capas[i];
                // Folder and divider records never get a destination.
                if (c.SectionType != 0) continue;
                // Layers without area are kept only when they have a solid SoCo colour, which
                // fills the whole document later.
                if ((c.Ancho <= 0 || c.Alto <= 0) && !c.TieneSoCo) continue;

                if (c.EnCarpetaRegion)
                {
                    // Region layers are drawn when visible and at least 1 % opaque; otherwise they
                    // are kept out of every buffer.
                    if (c.EfectivamenteVisible && c.OpacidadEfectiva >= 0.01) c.Destino = 5; // RegionMap 
                    else c.Destino = 0;
                    continue;
                }

                var rutaLow = (c.RutaCompleta ?? "").ToLowerInvariant();
                var nombreLow = (c.Nombre ?? "").ToLowerInvariant();
                // Any path with a word starting with "region", such as "decals/region_a", is
                // excluded from all buffers; "subregion" does not match because the word must
                // begin after a separator or at the start.
                if (Regex.IsMatch(rutaLow, @"(^|[\s/_\-])region")) 
                {
                    c.Destino = 0;
                    continue;
                }

                // True when the layer covers at least 80 % of both document sides, e.g. at least
                // 1639 pixels wide on a 2048-wide document.
                bool esGrandeCasiCanvas = c.Ancho >= width * 0.80 && c.Alto >= height * 0.80;
                bool esWireframe = EsNombreWireframe(rutaLow);
                // A screen-blended, near full-canvas layer in the second half of the record list
                // is taken as a wireframe even without a telling name; with 10 records that means
                // indices 5 to 9.
                bool esWireframeScreen = c.BlendKey == "scrn" && esGrandeCasiCanvas && !(i < capas.Count / 2);

                // Wireframe layers are assigned before the visibility check, so hidden wireframes
                // are still drawn into the UV overlay.
                if (esWireframe || esWireframeScreen) { c.Destino = 3; continue; } 
                
                // From here on only visible layers at least 1 % opaque are classified.
                if (!c.EfectivamenteVisible || c.OpacidadEfectiva < 0.01) continue;

                // Exterior masks must be named as masks and nearly fill the canvas, so small
                // mask-named pieces fall through to the base and detail rules.
                if (EsNombreMascaraExterior(nombreLow, rutaLow) && esGrandeCasiCanvas) { c.Destino = 4; iMascaraExterior = i; continue; } 

                // Only the first base-named layer becomes the anchor base; screen-blended layers
                // are never chosen, since they brighten rather than paint.
                if (iBase < 0 && EsNombreBasePintable(nombreLow, rutaLow) && c.BlendKey != "scrn") { c.Destino = 1; iBase = i; continue; }
            }

            // No base-named layer: the first visible unclassified layer covering at least half of
            // both sides (or carrying a solid colour) becomes the base. This fallback does not
            // check opacity.
            if (iBase < 0)
            {
                for (int i = 0; i < capas.Count; i++)
                {
                    var c = capas[i];
                    // Region-folder layers and layers already given a destination are not
                    // candidates.
                    if (c.SectionType != 0 || !c.EfectivamenteVisible || c.Destino != 0 || c.EnCarpetaRegion) continue;
                    if ((c.Ancho < width * 0.50 || c.Alto < height * 0.50) && !c.TieneSoCo) continue;

                    c.Destino = 1;
                    iBase = i;
                    break;
                }
            }

            // Without a base there is nothing to paint on, so the split fails and the composite is
            // used.
            if (iBase < 0) return null;

            // Second pass gives all remaining visible layers either base or detail.
            for (int i = 0; i < capas.Count; i++)
            {
                var c = capas[i];
                // Same visibility and opacity limits as the first pass; layers with Destino set
                // are left alone.
                if (c.SectionType != 0 || !c.EfectivamenteVisible || c.OpacidadEfectiva < 0.01 || c.Destino != 0 || c.EnCarpetaRegion)
                    continue;
                if ((c.Ancho <= 0 || c.Alto <= 0) && !c.TieneSoCo) continue;

                var rutaLow = (c.RutaCompleta ?? "").ToLowerInvariant();
                // Region-named layers outside region folders stay excluded here too.
                if (Regex.IsMatch(rutaLow, @"(^|[\s/_\-])region")) continue;

                // Records before the base in the file are merged into the base buffer.
                if (i < iBase) { c.Destino = 1; continue; }

                // Layers in a folder the path marks as user paint join the base, unless they use a
                // shading blend mode, which stays in details.
                if (EsCarpetaPinturaUsuario(rutaLow) && !EsModoMultiplicarOSombra(c.BlendKey))
                {
                    c.Destino = 1;
                    continue;
                }

                // Everything else after the base is drawn into the detail overlay.
                c.Destino = 2;
            }

            // Checked before allocating buffers so unused buffers are never created.
            bool hayDetalles = capas.Any(c => c.Destino == 2);
            bool hayVentanas = capas.Any(c => c.Destino == 3);
            bool hayMascara = iMascaraExterior >= 0;
            bool hayRegionMap = capas.Any(c => c.Destino == 5);

            // A document with only base layers gains nothing from the split, so the composite is
            // used instead.
            if (!hayDetalles && !hayVentanas && !hayMascara && !hayRegionMap) return null;

            // Output is at most 2048 on the longer side, keeping the aspect ratio.
            int outW = width; int outH = height;
            if (outW > 2048 || outH > 2048)
            {
                // e.g. 4096×2048 gives scale 0.5 and output 2048×1024; 3000×1000 gives 2048×683.
                double sc = 2048.0 / Math.Max(outW, outH);
                outW = Math.Max(1, (int)Math.Round(outW * sc));
                outH = Math.Max(1, (int)Math.Round(outH * sc));
            }

            // Base is always allocated, as BGRA with straight alpha starting fully transparent.
            byte[] base1 = new byte[outW * outH * 4];
            byte[] topLayer1 = hayDetalles ? new byte[outW * outH * 4] : null;
            byte[] uvWireframe1 = hayVentanas ? new byte[outW * outH * 4] : null;
            // One byte per output pixel: the highest coverage reached by any exterior-mask layer.
            byte[] exteriorAlphaMask = hayMascara ? new byte[outW * outH] : null;
            byte[] regionMap = hayRegionMap ? new byte[outW * outH * 4] : null;

            // The region map starts as opaque black so areas outside any region read as black.
            if (regionMap != null)
            {
                for (int k = 3; k < regionMap.Length; k += 4) regionMap[k] = 255;
            }

            // Alpha of the current clipping base in output pixels; clipped detail layers multiply
            // their opacity by it.
            byte[] clippingBaseAlpha = new byte[outW * outH];
            // True between a clip base being drawn and the next unclipped layer.
            bool clipActivo = false;
            bool baseValida = false;
            bool detallesRenderizados = false;
            bool wireframeRenderizado = false;
            bool regionRenderizada = false;

            // 1 for 8-bit and 2 for 16-bit; 16-bit channels keep only their first, most
            // significant byte.
            int bytesPorMuestra = depth / 8;

            // Second pass over the channel data, which lies in the same order as the records;
            // every channel of every layer must be stepped over by its stored length, even when
            // the layer is not drawn.
            for (int layerIndex = 0; layerIndex < capas.Count; layerIndex++)
            {
                var capa = capas[layerIndex];
                // Only layers with a destination and either real bounds up to 16384 or a solid
                // colour have their channels decoded.
                bool renderizarDatos = capa.Destino != 0 && (capa.Ancho > 0 && capa.Alto > 0 || capa.TieneSoCo) && capa.Ancho <= 16384 && capa.Alto <= 16384;

                byte[] chR = null, chG = null, chB = null, chA = null;
                byte[] chMask = null, chRealMask = null;

                foreach (var canal in capa.Canales)
                {
                    // Each channel's end is taken from its recorded length, independent of how
                    // much the decoder consumes.
                    long chEnd = fs.Position + canal.Longitud;
                    // Channel data running past the layer-and-mask section means the lengths are
                    // inconsistent, so the split is abandoned.
                    if (chEnd > lmEnd) return null;

                    // Only colour, transparency and the two mask channels are decoded; other ids
                    // are skipped.
                    if (renderizarDatos && (canal.Id == -3 || canal.Id == -2 || canal.Id == -1 || canal.Id == 0 || canal.Id == 1 || canal.Id == 2))
                    {
                        // Mask channels have their own rectangles; every other channel uses the
                        // layer bounds.
                        int cw = canal.Id == -2 ? capa.MaskAncho : (canal.Id == -3 ? capa.RealMaskAncho : capa.Ancho);
                        int ch = canal.Id == -2 ? capa.MaskAlto : (canal.Id == -3 ? capa.RealMaskAlto : capa.Alto);
                        
                        if (cw > 0 && ch > 0)
                        {
                            // A null buffer (unsupported compression or missing data) leaves that
                            // channel absent, which later rules treat as missing.
                            byte[] buffer = DecodificarCanalCapaPSD(fs, br, cw, ch, bytesPorMuestra, esPSB, chEnd);
                            if (buffer != null)
                            {
                                if (canal.Id == 0) chR = buffer;
                                else if (canal.Id == 1) chG = buffer;
                                else if (canal.Id == 2) chB = buffer;
                                else if (canal.Id == -1) chA = buffer;
                                else if (canal.Id == -2) chMask = buffer;
                                else if (canal.Id == -3) chRealMask = buffer;
                            }
                        }
                    }
                    // Moves to the next channel even if the decoder stopped early or was never
                    // called.
                    fs.Position = chEnd;
                }

                // Skipped layers are only advanced past; drawn layers need RGB data or a solid
                // SoCo colour.
                if (!renderizarDatos) continue;

                // Se necesitan los canales RGB o un relleno sólido (SoCo)
                if (!(chR != null && chG != null && chB != null || capa.TieneSoCo)) continue;

                // A detail layer is a clip base when the next normal record after it is a clipped
                // detail layer; its drawn alpha is then recorded.
                bool guardarClipRef = false;
                if (capa.Destino == 2 && capa.Clipping == 0)
                {
                    // Folder and divider records between the two layers are stepped over so
                    // clipping still links across them.
                    for (int j = layerIndex + 1; j < capas.Count; j++)
                    {
                        if (capas[j].SectionType == 0)
                        {
                            // Only the first following normal layer decides.
                            guardarClipRef = capas[j].Clipping == 1 && capas[j].Destino == 2;
                            break;
                        }
                    }
                }

                // Mask, wireframe and region layers each go to their own renderer; base and detail
                // layers share the general compositor below.
                if (capa.Destino == 4 && exteriorAlphaMask != null)
                {
                    RenderizarMascaraExterior(exteriorAlphaMask, outW, outH, width, height, capa, chA, chMask, chRealMask);
                }
                else if (capa.Destino == 3 && uvWireframe1 != null)
                {
                    // The renderer reports whether it wrote any pixel, so empty wireframes do not
                    // produce an image.
                    if (RenderizarWireframeScreen(uvWireframe1, outW, outH, width, height, capa, chR, chG, chB, chA, chMask, chRealMask))
                    {
                        wireframeRenderizado = true;
                    }
                }
                else if (capa.Destino == 5 && regionMap != null)
                {
                    // Region layers are composited normally: no shading conversion and no
                    // clipping.
                    if (ComponerCapaEnBuffer(regionMap, outW, outH, width, height, capa, chR, chG, chB, chA, chMask, chRealMask, capa.OpacidadEfectiva, false, false, null, null))
                    {
                        regionRenderizada = true;
                    }
                }
                else
                {
                    // Base layers go to base1 and detail layers to topLayer1.
                    byte[] targetBuffer = (capa.Destino == 1) ? base1 : topLayer1;
                    if (targetBuffer == null) continue;

                    // Starting a new clip base clears the previous group's alpha so only this
                    // base's coverage limits its clipped layers.
                    if (guardarClipRef)
                    {
                        Array.Clear(clippingBaseAlpha, 0, clippingBaseAlpha.Length);
                        clipActivo = true;
                    }
                    else if (capa.Clipping == 0)
                    {
                        // Any unclipped layer that is not a clip base ends the active clipping
                        // group.
                        clipActivo = false;
                    }

                    // Only clipped detail layers are limited by the clip base, and only while a
                    // group is active.
                    bool usarClipRef = (capa.Destino == 2 && capa.Clipping == 1) && clipActivo;
                    bool esModoSombra = EsModoMultiplicarOSombra(capa.BlendKey);

                    // Detail layers turn shading blends into darkening alpha because the overlay
                    // has nothing beneath it to multiply; base layers multiply against the pixels
                    // already drawn.
                    bool resultado = ComponerCapaEnBuffer(targetBuffer, outW, outH, width, height, capa, chR, chG, chB, chA, chMask, chRealMask, 
                        capa.OpacidadEfectiva, esModoSombra, capa.Destino == 2, guardarClipRef ? clippingBaseAlpha : null, usarClipRef ? clippingBaseAlpha : null);

                    if (resultado)
                    {
                        if (capa.Destino == 1) baseValida = true;
                        else if (capa.Destino == 2) detallesRenderizados = true;
                    }
                }
            }

            // The split succeeds only if at least one base layer wrote a pixel.
            if (!baseValida) return null;

            // The exterior mask is applied only when it looks like a real outside-of-car mask: at
            // least three corners covered and between 3 % and 94 % of pixels covered.
            if (hayMascara && exteriorAlphaMask != null)
            {
                int esquinasCuentan = 0;
                // Indices of the top-left, top-right, bottom-left and bottom-right output pixels.
                int[] esquinas = { 0, outW - 1, (outH - 1) * outW, outW * outH - 1 };
                foreach (int e in esquinas) { if (exteriorAlphaMask[e] >= 128) esquinasCuentan++; }

                if (esquinasCuentan >= 3)
                {
                    // Counts pixels with mask coverage of at least 128.
                    int huecos = 0; foreach (var m in exteriorAlphaMask) { if (m >= 128) huecos++; }
                    double ratio = (double)huecos / exteriorAlphaMask.Length;
                    // e.g. on 2048×1024 (2 097 152 pixels) the mask must cover between about 62
                    // 915 and 1 971 323 pixels.
                    if (ratio >= 0.03 && ratio <= 0.94)
                    {
                        // Covered pixels become fully transparent in both base and details,
                        // cutting the outside of the car away.
                        for (int i = 0; i < exteriorAlphaMask.Length; i++)
                        {
                            if (exteriorAlphaMask[i] >= 128)
                            {
                                base1[i * 4 + 3] = 0;
                                if (topLayer1 != null) topLayer1[i * 4 + 3] = 0;
                            }
                        }
                    }
                }
            }

            int opacos = 0;
            int totalesPix = outW * outH;
            for (int i = 0; i < totalesPix; i++) { if (base1[i * 4 + 3] >= 128) opacos++; }
            // A base with under 4 % of pixels at least half opaque is treated as a failed split;
            // e.g. 2048×1024 needs at least 83 887 such pixels.
            if (opacos < totalesPix * 0.04) return null;

            // Straight-alpha BGRA at 96 dpi; freezing makes the bitmap usable from any thread.
            var imagenBase = BitmapSource.Create(outW, outH, 96, 96, PixelFormats.Bgra32, null, base1, outW * 4);
            imagenBase.Freeze();

            BitmapSource imagenDetalles = null;
            if (detallesRenderizados && topLayer1 != null)
            {
                imagenDetalles = BitmapSource.Create(outW, outH, 96, 96, PixelFormats.Bgra32, null, topLayer1, outW * 4);
                imagenDetalles.Freeze();
            }

            BitmapSource imagenWireframe = null;
            if (wireframeRenderizado && uvWireframe1 != null)
            {
                imagenWireframe = BitmapSource.Create(outW, outH, 96, 96, PixelFormats.Bgra32, null, uvWireframe1, outW * 4);
                imagenWireframe.Freeze();
            }

            BitmapSource imagenRegion = null;
            if (regionRenderizada && regionMap != null)
            {
                // Compositing may have left partial alpha in the region buffer, so it is forced
                // opaque again.
                for (int k = 3; k < regionMap.Length; k += 4) regionMap[k] = 255;
                imagenRegion = BitmapSource.Create(outW, outH, 96, 96, PixelFormats.Bgra32, null, regionMap, outW * 4);
                imagenRegion.Freeze();
            }

            // Extra images are non-null only when at least one layer actually drew into them.
            return new ResultadoPlantillaCapas
            {
                ImagenBase = imagenBase,
                ImagenDetallesSuperior = imagenDetalles,
                ImagenWireframeUV = imagenWireframe,
                ImagenRegionMap = imagenRegion,
                TieneCapasSeparadas = imagenDetalles != null || imagenWireframe != null
            };
        }

        /// <summary>
        /// Combines the layer mask and the real mask at a document pixel into one coverage byte:
        /// each enabled mask adds a factor of value/255, with the default colour outside its
        /// rectangle and inversion applied first. e.g. layer mask 128 and real mask 255 give 128;
        /// an inverted layer mask of 200 alone gives 55.
        /// </summary>
        private static byte EvaluarMascaraPixel(InfoCapaPSD capa, int docX, int docY, byte[] chMask, byte[] chRealMask)
        {
            // Starts fully covered, so a layer without enabled masks returns 255.
            double factor = 1.0;
            
            // Aplicar máscara de capa
            if (capa.TieneBloqueMascara && !capa.MaskDesactivada)
            {
                byte baseMask;
                // Without decoded data the default colour covers the whole document.
                if (chMask != null && capa.MaskAncho > 0 && capa.MaskAlto > 0)
                {
                    int mx = docX - capa.MaskLeft; int my = docY - capa.MaskTop;
                    baseMask = (mx >= 0 && mx < capa.MaskAncho && my >= 0 && my < capa.MaskAlto) ? chMask[my * capa.MaskAncho + mx] : capa.MaskDefaultColor;
                }
                else { baseMask = capa.MaskDefaultColor; }
                if (capa.MaskInvertida) baseMask = (byte)(255 - baseMask);
                factor *= baseMask / 255.0;
            }

            // Aplicar máscara real
            if (capa.TieneRealMascara && !capa.RealMaskDesactivada)
            {
                byte realMask;
                if (chRealMask != null && capa.RealMaskAncho > 0 && capa.RealMaskAlto > 0)
                {
                    int mx = docX - capa.RealMaskLeft; int my = docY - capa.RealMaskTop;
                    realMask = (mx >= 0 && mx < capa.RealMaskAncho && my >= 0 && my < capa.RealMaskAlto) ? chRealMask[my * capa.RealMaskAncho + mx] : capa.RealMaskDefaultColor;
                }
                else { realMask = capa.RealMaskDefaultColor; }
                if (capa.RealMaskInvertida) realMask = (byte)(255 - realMask);
                factor *= realMask / 255.0;
            }

            // Rounded and clamped to a byte for callers that scale by /255.
            return (byte)Math.Clamp(Math.Round(factor * 255), 0, 255);
        }

        /// <summary>
        /// Draws one exterior-mask layer into the one-byte mask, keeping the highest coverage per
        /// pixel so several mask layers add up to their union. Layers without bounds cover the
        /// whole document at the layer's opacity.
        /// </summary>
        private static void RenderizarMascaraExterior(byte[] dstMask, int outW, int outH, int docW, int docH, InfoCapaPSD capa, byte[] chA, byte[] chMask, byte[] chRealMask)
        {
            int capaLeft = capa.Ancho > 0 ? capa.Left : 0;
            int capaTop = capa.Alto > 0 ? capa.Top : 0;
            int capaRight = capa.Ancho > 0 ? capa.Right : docW;
            int capaBottom = capa.Alto > 0 ? capa.Bottom : docH;

            // Output rectangle of the layer, rounded outward, e.g. doc 4096 to output 2048 maps
            // Left 100 to 50 and Right 301 to ceil(150.5) = 151.
            int x0 = Math.Clamp((int)Math.Floor(capaLeft * (double)outW / docW), 0, outW);
            int x1 = Math.Clamp((int)Math.Ceiling(capaRight * (double)outW / docW), 0, outW);
            int y0 = Math.Clamp((int)Math.Floor(capaTop * (double)outH / docH), 0, outH);
            int y1 = Math.Clamp((int)Math.Ceiling(capaBottom * (double)outH / docH), 0, outH);

            int w = capa.Ancho; int h = capa.Alto;

            for (int oy = y0; oy < y1; oy++)
            {
                // Samples the document pixel under the output pixel's centre, e.g. output row 10
                // at half scale reads document row (10.5 × 2) = 21.
                int my = (int)((oy + 0.5) * docH / outH);
                int ly = my - capaTop;
                int rowOffset = oy * outW;

                for (int ox = x0; ox < x1; ox++)
                {
                    int mx = (int)((ox + 0.5) * docW / outW);
                    int lx = mx - capaLeft;

                    double op = capa.OpacidadEfectiva;

                    // With a transparency channel, pixels outside the layer rectangle are skipped;
                    // without it the layer counts as fully covered over its rectangle.
                    if (chA != null && w > 0 && h > 0)
                    {
                        if (lx < 0 || lx >= w || ly < 0 || ly >= h) continue;
                        op *= chA[ly * w + lx] / 255.0;
                    }

                    byte m = EvaluarMascaraPixel(capa, mx, my, chMask, chRealMask);
                    op *= (m / 255.0);
                    byte srcAlpha = (byte)Math.Clamp(Math.Round(op * 255), 0, 255);

                    // Max rather than blend, so overlapping mask layers never lower coverage.
                    if (srcAlpha > dstMask[rowOffset + ox])
                    {
                        dstMask[rowOffset + ox] = srcAlpha;
                    }
                }
            }
        }

        /// <summary>
        /// Draws a UV line layer at reduced size by keeping, for each output pixel, the strongest
        /// source pixel in its whole source box rather than a single sample, so one-pixel lines
        /// survive downscaling. Returns false without RGB data or bounds, or when no pixel scored
        /// above zero.
        /// </summary>
        private static bool RenderizarWireframeScreen(byte[] dst, int outW, int outH, int docW, int docH, InfoCapaPSD capa, byte[] chR, byte[] chG, byte[] chB, byte[] chA, byte[] chMask, byte[] chRealMask)
        {
            if (chR == null || chG == null || chB == null || capa.Ancho <= 0 || capa.Alto <= 0) return false;

            int x0 = Math.Clamp((int)Math.Floor(capa.Left * (double)outW / docW), 0, outW);
            int x1 = Math.Clamp((int)Math.Ceiling(capa.Right * (double)outW / docW), 0, outW);
            int y0 = Math.Clamp((int)Math.Floor(capa.Top * (double)outH / docH), 0, outH);
            int y1 = Math.Clamp((int)Math.Ceiling(capa.Bottom * (double)outH / docH), 0, outH);

            int w = capa.Ancho; int h = capa.Alto;

            // Screen-like blends, and any layer without transparency, are treated as light lines
            // on a dark background.
            bool usarScreen = capa.BlendKey == "scrn" || capa.BlendKey == "diff" || capa.BlendKey == "smud" || capa.BlendKey == "lite" || capa.BlendKey == "lddg" || capa.BlendKey == "div " || chA == null;
            // Multiply-like blends are treated as dark lines on a light background.
            bool usarMultiply = !usarScreen && (capa.BlendKey == "mul " || capa.BlendKey == "dark" || capa.BlendKey == "lbrn");

            // For normal blends the corners decide: three or more near-black opaque corners mean
            // light lines, three or more near-white corners mean dark lines; corners with alpha
            // under 200 are not counted.
            if (!usarScreen && !usarMultiply && w >= 4 && h >= 4)
            {
                int esquinasClaras = 0;
                int esquinasOscuras = 0;
                int[] esquinas = { 0, w - 1, (h - 1) * w, w * h - 1 };
                foreach (int c in esquinas)
                {
                    if (chA == null || chA[c] >= 200)
                    {
                        byte cr = chR[c], cg = chG[c], cb = chB[c];
                        if (cr < 25 && cg < 25 && cb < 25) esquinasOscuras++;
                        else if (cr > 230 && cg > 230 && cb > 230) esquinasClaras++;
                    }
                }
                if (esquinasOscuras >= 3) usarScreen = true;
                else if (esquinasClaras >= 3) usarMultiply = true;
            }

            bool tieneMascaraClip = capa.TieneBloqueMascara || capa.TieneRealMascara;
            bool renderizado = false;

            for (int oy = y0; oy < y1; oy++)
            {
                // Source rows covered by output row oy, e.g. doc 4096 to output 2048: row 3 covers
                // rows 6 and 7. Max keeps at least one row when the output is larger than the
                // document.
                int structY0 = (int)((long)oy * docH / outH);
                int structY1 = Math.Max(structY0 + 1, (int)(((long)(oy + 1) * docH) / outH));
                int rowOffset = oy * outW * 4;

                for (int ox = x0; ox < x1; ox++)
                {
                    int structX0 = (int)((long)ox * docW / outW);
                    int structX1 = Math.Max(structX0 + 1, (int)(((long)(ox + 1) * docW) / outW));

                    double maxScore = 0;
                    byte outR = 0, outG = 0, outB = 0;
                    double outAlpha = 0;

                    // Source pixels outside the layer rectangle are skipped, so output pixels at
                    // the layer edge score only from the part inside.
                    for (int my = structY0; my < structY1; my++)
                    {
                        int localY = my - capa.Top;
                        if (localY < 0 || localY >= h) continue;
                        int rowIdx = localY * w;

                        for (int mx = structX0; mx < structX1; mx++)
                        {
                            int localX = mx - capa.Left;
                            if (localX < 0 || localX >= w) continue;
                            int idx = rowIdx + localX;

                            byte r = chR[idx], g = chG[idx], b = chB[idx];
                            double coverageAlpha = (chA != null) ? chA[idx] / 255.0 : 1.0;
                            if (tieneMascaraClip)
                            {
                                coverageAlpha *= (EvaluarMascaraPixel(capa, mx, my, chMask, chRealMask) / 255.0);
                            }

                            double score;
                            if (usarScreen)
                            {
                                // Light lines score by their brightest channel times coverage;
                                // pixels with that channel under 18 count as background.
                                int luma = Math.Max(r, Math.Max(g, b));
                                if (luma < 18) continue;
                                score = luma * coverageAlpha;
                            }
                            else if (usarMultiply)
                            {
                                // Dark lines score by darkness (255 minus the darkest channel);
                                // near-white pixels under 18 darkness are ignored.
                                int oscuridad = 255 - Math.Min(r, Math.Min(g, b));
                                if (oscuridad < 18) continue;
                                score = oscuridad * coverageAlpha;
                            }
                            else
                            {
                                // Normal lines score by coverage alone, ignoring pixels at or
                                // under 2 %.
                                if (coverageAlpha <= 0.02) continue;
                                score = coverageAlpha;
                            }

                            // Keeps the colour of the highest-scoring pixel in the box, not an
                            // average.
                            if (score > maxScore)
                            {
                                maxScore = score;
                                outR = r; outG = g; outB = b;
                                outAlpha = coverageAlpha;
                            }
                        }
                    }

                    if (maxScore > 0)
                    {
                        if (usarScreen)
                        {
                            // Light lines are brightened so their strongest channel is 255 and
                            // fade by brightness; e.g. (R100, G50, B0) becomes (255, 128, 0) with
                            // alpha coverage × min(1, 100/255 × 1.45) ≈ 0.57 × coverage.
                            int maxC = Math.Max(outR, Math.Max(outG, outB));
                            double escala = maxC > 0 ? 255.0 / maxC : 1;
                            byte nr = (byte)Math.Clamp(Math.Round(outR * escala), 0, 255);
                            byte ng = (byte)Math.Clamp(Math.Round(outG * escala), 0, 255);
                            byte nb = (byte)Math.Clamp(Math.Round(outB * escala), 0, 255);
                            double alphaFinal = outAlpha * Math.Min(1.0, (maxC / 255.0) * 1.45);
                            MezclarNormal(dst, rowOffset + ox * 4, nb, ng, nr, alphaFinal);
                            renderizado = true;
                        }
                        else if (usarMultiply)
                        {
                            // Dark lines keep their colour and take alpha from darkness with the
                            // same 1.45 boost, e.g. darkest channel 55 gives min(1, 200/255 ×
                            // 1.45) = 1.
                            int minC = Math.Min(outR, Math.Min(outG, outB));
                            int inten = 255 - minC;
                            double alphaFinal = outAlpha * Math.Min(1.0, (inten / 255.0) * 1.45);
                            MezclarNormal(dst, rowOffset + ox * 4, outB, outG, outR, alphaFinal);
                            renderizado = true;
                        }
                        else
                        {
                            MezclarNormal(dst, rowOffset + ox * 4, outB, outG, outR, outAlpha);
                            renderizado = true;
                        }
                    }
                }
            }

            return renderizado;
        }

        /// <summary>
        /// Point-samples one layer into a BGRA buffer at output pixel centres and blends each pixel
        /// by layer alpha, opacity, masks and optional clip alpha. grabarClipAlpha receives the
        /// final per-pixel opacity of a clip base; usarClipAlpha limits a clipped layer. Returns
        /// true when any pixel was written.
        /// </summary>
        private static bool ComponerCapaEnBuffer(byte[] dst, int outW, int outH, int docW, int docH, InfoCapaPSD capa,
            byte[] chR, byte[] chG, byte[] chB, byte[] chA, byte[] chMask, byte[] chRealMask, double opacidad, bool esModoSombra, bool convertirSombraAAlpha,
            byte[] grabarClipAlpha, byte[] usarClipAlpha)
        {
            // Layers without RGB data or without bounds are drawn as a solid fill over the whole
            // document using the SoCo colour.
            bool syntheticFill = chR == null || chG == null || chB == null || capa.Ancho <= 0 || capa.Alto <= 0;
            int capaLeft = syntheticFill ? 0 : capa.Left;
            int capaTop = syntheticFill ? 0 : capa.Top;
            int capaRight = syntheticFill ? docW : capa.Right;
            int capaBottom = syntheticFill ? docH : capa.Bottom;

            int x0 = Math.Clamp((int)Math.Floor(capaLeft * (double)outW / docW), 0, outW);
            int x1 = Math.Clamp((int)Math.Ceiling(capaRight * (double)outW / docW), 0, outW);
            int y0 = Math.Clamp((int)Math.Floor(capaTop * (double)outH / docH), 0, outH);
            int y1 = Math.Clamp((int)Math.Ceiling(capaBottom * (double)outH / docH), 0, outH);

            // Layers lying wholly outside the output give nothing to draw.
            if (x0 >= x1 || y0 >= y1) return false;

            int w = capa.Ancho; int h = capa.Alto;
            bool tieneMascaraClip = capa.TieneBloqueMascara || capa.TieneRealMascara;
            bool renderizado = false;

            for (int oy = y0; oy < y1; oy++)
            {
                int my = (int)((oy + 0.5) * docH / outH);
                int ly = my - capaTop;
                
                // Rows outside the layer rectangle are skipped for real pixel data; synthetic
                // fills cover every row.
                if (!syntheticFill && (ly < 0 || ly >= h)) continue;

                int rowOffset = ly * w;
                int outRow = oy * outW * 4;
                int outIdxRow = oy * outW;

                for (int ox = x0; ox < x1; ox++)
                {
                    int mx = (int)((ox + 0.5) * docW / outW);
                    int lx = mx - capaLeft;
                    
                    if (!syntheticFill && (lx < 0 || lx >= w)) continue;

                    // A synthetic fill reads no channel data, so index 0 is never used for colour.
                    int idx = syntheticFill ? 0 : (rowOffset + lx);
                    // Pixel opacity is transparency × layer opacity × masks × clip alpha, in that
                    // order.
                    double op = (syntheticFill || chA == null) ? 1.0 : (chA[idx] / 255.0);
                    op *= opacidad;

                    if (tieneMascaraClip) op *= (EvaluarMascaraPixel(capa, mx, my, chMask, chRealMask) / 255.0);
                    if (usarClipAlpha != null) op *= (usarClipAlpha[outIdxRow + ox] / 255.0);

                    // Below 0.004 (about 1/255) nothing visible would change, so the pixel is left
                    // untouched and, for a clip base, keeps the cleared 0.
                    if (op < 0.004) continue;

                    // Recorded after the threshold so clipped layers see exactly the coverage the
                    // base reached.
                    if (grabarClipAlpha != null) grabarClipAlpha[outIdxRow + ox] = (byte)Math.Clamp(Math.Round(op * 255), 0, 255);

                    // A SoCo colour replaces the channel colour even when RGB channels exist.
                    byte sr = (syntheticFill || capa.TieneSoCo) ? capa.SoCoR : chR[idx];
                    byte sg = (syntheticFill || capa.TieneSoCo) ? capa.SoCoG : chG[idx];
                    byte sb = (syntheticFill || capa.TieneSoCo) ? capa.SoCoB : chB[idx];

                    // Aplicar superposición de color (bloque lfx2)
                    if (capa.TieneColorOverlay)
                    {
                        // Linear mix toward the overlay colour, e.g. red 200 with overlay 0 at 0.5
                        // becomes 100.
                        double ovaOp = capa.OverlayOpacidad;
                        sr = (byte)Math.Clamp(Math.Round(sr * (1.0 - ovaOp) + capa.OverlayR * ovaOp), 0, 255);
                        sg = (byte)Math.Clamp(Math.Round(sg * (1.0 - ovaOp) + capa.OverlayG * ovaOp), 0, 255);
                        sb = (byte)Math.Clamp(Math.Round(sb * (1.0 - ovaOp) + capa.OverlayB * ovaOp), 0, 255);
                    }

                    int outIdx = outRow + (ox * 4);

                    // Shading layers on the detail overlay become darkening alpha: strength is
                    // (255 − luma)/255 × opacity with luma weights 77/150/29. Mid grey (luma 128)
                    // at full opacity gives about 0.5; near-neutral shades (chroma under 28)
                    // become black, coloured shades keep half of each channel.
                    if (esModoSombra && convertirSombraAAlpha)
                    {
                        int luma = (sr * 77 + sg * 150 + sb * 29) >> 8;
                        double atenuacionSombra = ((255 - luma) / 255.0) * op;
                        if (atenuacionSombra < 0.01) continue;

                        int chroma = Math.Max(sr, Math.Max(sg, sb)) - Math.Min(sr, Math.Min(sg, sb));
                        byte deltaNegro = chroma < 28 ? (byte)0 : (byte)(sr / 2);
                        byte deltaGris  = chroma < 28 ? (byte)0 : (byte)(sg / 2);
                        byte deltaBlanco= chroma < 28 ? (byte)0 : (byte)(sb / 2);

                        // Arguments go in BGRA order, so the half-blue value lands in the blue
                        // slot.
                        MezclarNormal(dst, outIdx, deltaBlanco, deltaGris, deltaNegro, atenuacionSombra);
                        renderizado = true;
                    }
                    else if (esModoSombra && dst[outIdx + 3] > 0)
                    {
                        double curA = dst[outIdx + 3] / 255.0;
                        byte curB = dst[outIdx + 0];
                        byte curG = dst[outIdx + 1];
                        byte curR = dst[outIdx + 2];

                        byte blendB = (byte)((curB * sb) / 255);
                        byte blendG = (byte)((curG * sg) / 255);
                        byte blendR = (byte)((curR * sr) / 255);

                        dst[outIdx + 0] = (byte)Math.Clamp(curB * (1.0 - op) + blendB * op, 0, 255);
                        dst[outIdx + 1] = (byte)Math.Clamp(curG * (1.0 - op) + blendG * op, 0, 255);
                        dst[outIdx + 2] = (byte)Math.Clamp(curR * (1.0 - op) + blendR * op, 0, 255);
                        dst[outIdx + 3] = (byte)Math.Clamp(Math.Max(curA, op) * 255, 0, 255);
                        renderizado = true;
                    }
                    else
                    {
                        // Plain source-over for every other case, including shading layers over
                        // empty base pixels.
                        MezclarNormal(dst, outIdx, sb, sg, sr, op);
                        renderizado = true;
                    }
                }
            }

            return renderizado;
        }

        /// <summary>
        /// Decodes one layer channel into w×h bytes. Compression 0 is raw rows, 1 is PackBits with
        /// per-row byte counts; anything else returns null, and the caller then skips the channel
        /// by its length.
        /// </summary>
        private static byte[] DecodificarCanalCapaPSD(FileStream fs, BinaryReader br, int w, int h, int bytesPorMuestra, bool esPSB, long chEnd)
        {
            if (w <= 0 || h <= 0 || fs.Position + 2 > chEnd) return null;
            ushort comp = LeerUInt16BE(br);
            if (comp != 0 && comp != 1) return null;

            int rowStride = w * bytesPorMuestra;
            byte[] outBuf = new byte[w * h];

            if (comp == 0)
            {
                byte[] rowBuf = new byte[rowStride];
                for (int r = 0; r < h; r++)
                {
                    // A short read fills the rest of the row with zeros instead of failing.
                    int read = fs.Read(rowBuf, 0, rowStride);
                    if (read < rowStride) Array.Clear(rowBuf, read, rowStride - read);
                    int outOffset = r * w;
                    if (bytesPorMuestra == 1)
                    {
                        Buffer.BlockCopy(rowBuf, 0, outBuf, outOffset, w);
                    }
                    else
                    {
                        // 16-bit samples keep their first byte, the most significant in big-endian
                        // order.
                        for (int x = 0; x < w; x++) outBuf[outOffset + x] = rowBuf[x * bytesPorMuestra];
                    }
                }
            }
            else
            {
                int[] rowLengths = new int[h];
                // Row byte counts are 2 bytes each in PSD and 4 bytes in PSB, and all precede the
                // data.
                for (int r = 0; r < h; r++) rowLengths[r] = (int)(esPSB ? LeerUInt32BE(br) : LeerUInt16BE(br));
                for (int r = 0; r < h; r++)
                {
                    int srcLen = rowLengths[r];
                    // Decoding stops at the first row whose data would cross the channel end;
                    // remaining rows stay zero.
                    if (srcLen < 0 || fs.Position + srcLen > chEnd) break;
                    byte[] encoded = br.ReadBytes(srcLen);
                    byte[] rowBuf = new byte[rowStride];
                    DecodificarPackBits(encoded, rowBuf);
                    int outOffset = r * w;
                    if (bytesPorMuestra == 1)
                    {
                        Buffer.BlockCopy(rowBuf, 0, outBuf, outOffset, w);
                    }
                    else
                    {
                        for (int x = 0; x < w; x++) outBuf[outOffset + x] = rowBuf[x * bytesPorMuestra];
                    }
                }
            }
            return outBuf;
        }

        /// <summary>
        /// Source-over blend in straight alpha at offset o of a BGRA buffer. If the destination is
        /// nearly empty or the source nearly opaque the source is written directly. Otherwise e.g.
        /// black at 0.5 over opaque white gives alpha 1 and channels (0 × 0.5 + 255 × 0.5) / 1 =
        /// 127.5, truncated to 127.
        /// </summary>
        private static void MezclarNormal(byte[] dst, int o, byte sb, byte sg, byte sr, double sa)
        {
            double da = dst[o + 3] / 255.0;
            if (da <= 0.001 || sa >= 0.996)
            {
                dst[o + 0] = sb; dst[o + 1] = sg; dst[o + 2] = sr;
                dst[o + 3] = (byte)Math.Clamp(Math.Round(sa * 255), 0, 255);
                return;
            }
            double oa = sa + da * (1.0 - sa);
            dst[o + 0] = (byte)Math.Clamp((sb * sa + dst[o + 0] * da * (1.0 - sa)) / oa, 0, 255);
            dst[o + 1] = (byte)Math.Clamp((sg * sa + dst[o + 1] * da * (1.0 - sa)) / oa, 0, 255);
            dst[o + 2] = (byte)Math.Clamp((sr * sa + dst[o + 2] * da * (1.0 - sa)) / oa, 0, 255);
            dst[o + 3] = (byte)Math.Clamp(Math.Round(oa * 255), 0, 255);
        }

        /// <summary>
        /// Reads an RGB colour from descriptor bytes by searching for the three key-plus-type
        /// markers and reading the big-endian double that follows each; each value is rounded and
        /// clamped to 0–255. All three keys must be found with 8 bytes after them.
        /// </summary>
        private static bool ExtraerColorDescriptorPSD(byte[] data, int inicio, int fin, out byte r, out byte g, out byte b)
        {
            r = g = b = 0;
            if (data == null || inicio < 0 || fin > data.Length) return false;
            int limit = Math.Min(fin, data.Length);

            int offRd = BuscarSecuenciaASCII(data, inicio, limit, "Rd  doub");
            int offGrn = BuscarSecuenciaASCII(data, inicio, limit, "Grn doub");
            int offBl = BuscarSecuenciaASCII(data, inicio, limit, "Bl  doub");

            if (offRd < 0 || offGrn < 0 || offBl < 0 || offRd + 16 > limit || offGrn + 16 > limit || offBl + 16 > limit) return false;

            double dr = LeerDoubleBE(data, offRd + 8);
            double dg = LeerDoubleBE(data, offGrn + 8);
            double db = LeerDoubleBE(data, offBl + 8);

            r = (byte)Math.Clamp(Math.Round(dr), 0, 255);
            g = (byte)Math.Clamp(Math.Round(dg), 0, 255);
            b = (byte)Math.Clamp(Math.Round(db), 0, 255);
            return true;
        }

        /// <summary>
        /// Pulls a colour overlay from an effects descriptor: finds the solid-fill object, requires
        /// its enable flag within 420 bytes to be non-zero, reads its colour and optional
        /// percentage opacity. Returns false when disabled, colourless or at 2 % opacity or less.
        /// </summary>
        private static bool ExtraerColorOverlayLfx2(byte[] data, out byte r, out byte g, out byte b, out double opacidad)
        {
            r = g = b = 0;
            opacidad = 1.0;
            if (data == null || data.Length < 40) return false;

            int offSoFi = BuscarSecuenciaASCII(data, 0, data.Length, "SoFiObjc");
            if (offSoFi < 0) return false;

            // Keys are searched only in a 420-byte window after the object marker so values from
            // other effects later in the descriptor are not picked up.
            int limit = Math.Min(data.Length, offSoFi + 420);
            int offEnab = BuscarSecuenciaASCII(data, offSoFi, limit, "enabbool");
            // The flag byte sits right after the 8-byte key; zero means the effect is switched
            // off.
            if (offEnab < 0 || offEnab + 9 > data.Length || data[offEnab + 8] == 0)
            {
                // Si está deshabilitado, se ignora el overlay y la capa conserva sus propios colores
                return false;
            }

            if (!ExtraerColorDescriptorPSD(data, offSoFi, limit, out r, out g, out b)) return false;

            // Without an opacity key the overlay stays at full strength; e.g. a stored 75 gives
            // 0.75.
            int offOpct = BuscarSecuenciaASCII(data, offSoFi, limit, "OpctUntF");
            if (offOpct >= 0 && offOpct + 20 <= limit)
            {
                double val = LeerDoubleBE(data, offOpct + 12); // Escala de 0 a 100
                opacidad = Math.Clamp(val / 100.0, 0.0, 1.0);
            }

            return opacidad > 0.02; // Colores virtualmente invisibles se descartan
        }

        /// <summary>
        /// Byte-by-byte search for an ASCII string in [start, end); returns the first offset or -1.
        /// </summary>
        private static int BuscarSecuenciaASCII(byte[] data, int start, int end, string ascii)
        {
            int m = ascii.Length;
            for (int i = start; i <= end - m; i++)
            {
                bool found = true;
                for (int j = 0; j < m; j++)
                {
                    if (data[i + j] != (byte)ascii[j]) { found = false; break; }
                }
                if (found) return i;
            }
            return -1;
        }

        /// <summary>
        /// Reverses eight big-endian bytes into the order BitConverter reads on a little-endian
        /// machine.
        /// </summary>
        private static double LeerDoubleBE(byte[] data, int offset)
        {
            byte[] swapped = new byte[8];
            for (int i = 0; i < 8; i++) swapped[7 - i] = data[offset + i];
            return BitConverter.ToDouble(swapped, 0);
        }

        /// <summary>
        /// Blend keys handled as shading: these layers darken instead of painting normally.
        /// </summary>
        private static bool EsModoMultiplicarOSombra(string blendKey) => blendKey == "mul " || blendKey == "dark" || blendKey == "lbrn" || blendKey == "idiv";

        /// <summary>
        /// Wireframe layers are spotted by path substrings or by the whole words uv, uvs or
        /// wireframe between separators, e.g. "body / uv" matches through the regex.
        /// </summary>
        private static bool EsNombreWireframe(string rutaLow)
        {
            if (rutaLow.Contains("wire") || rutaLow.Contains("uvmap") || rutaLow.Contains("uv_map") || rutaLow.Contains("body_uv") || rutaLow.Contains("uv_mesh") || rutaLow.Contains("uv mesh")) return true;
            return Regex.IsMatch(rutaLow, @"(^|[\s/_\-])(uv|uvs|wireframe)($|[\s/_\-])");
        }

        /// <summary>
        /// Exterior masks: names mentioning disable for export, mask combined with disable, export,
        /// hide or uv, a few exact names, or a path holding "mask(disable".
        /// </summary>
        private static bool EsNombreMascaraExterior(string nombreLow, string rutaLow)
        {
            if (nombreLow.Contains("disable for export") || nombreLow.Contains("disable_for_export")) return true;
            if (nombreLow.Contains("mask") && (nombreLow.Contains("disable") || nombreLow.Contains("export") || nombreLow.Contains("hide") || nombreLow.Contains("uv"))) return true;
            if (nombreLow == "mask" || nombreLow == "uv mask" || nombreLow == "uv_mask") return true;
            return rutaLow.Contains("mask(disable");
        }

        /// <summary>
        /// A base layer is one with one of a fixed set of exact names or a path containing one of a
        /// few base words as a whole word.
        /// </summary>
        private static bool EsNombreBasePintable(string nombreLow, string rutaLow)
        {
            if (nombreLow == "base" || nombreLow == "base color" || nombreLow == "base colour" || nombreLow == "base paint" || nombreLow == "paint" || nombreLow == "body" || nombreLow == "car base" || nombreLow == "carpaint" || nombreLow == "car paint" || nombreLow == "car_paint" || nombreLow == "primary" || nombreLow == "background") return true;
            return Regex.IsMatch(rutaLow, @"(^|[\s/_\-])(base|base_color|base_paint|carpaint|primary_paint)($|[\s/_\-])");
        }

        /// <summary>
        /// Folders where the user paints: a few phrases or the whole word "design" anywhere in the
        /// path.
        /// </summary>
        private static bool EsCarpetaPinturaUsuario(string rutaLow)
        {
            return rutaLow.Contains("paint here") || rutaLow.Contains("your paint") || rutaLow.Contains("custom livery") || rutaLow.Contains("custom paint") || rutaLow.Contains("livery here") || rutaLow.Contains("design here") || Regex.IsMatch(rutaLow, @"(^|[\s/_\-])design($|[\s/_\-])");
        }
/// <summary>
/// Reads the merged image stored after the layer-and-mask section. It supports grayscale, indexed,
/// RGB and CMYK at 8 or 16 bits and throws descriptive exceptions for anything else. Transparency
/// is taken from the first extra channel only when the layer count is negative.
/// </summary>
private static BitmapSource CargarPSDCompuesto(string ruta)
        {
            using var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var br = new BinaryReader(fs);

            var firma = br.ReadBytes(4);
            if (firma.Length < 4 || Encoding.ASCII.GetString(firma) != "8BPS")
                throw new InvalidDataException("El archivo no es un documento PSD válido.");

            ushort version = LeerUInt16BE(br);
            if (version != 1 && version != 2)
                throw new NotSupportedException($"Versión PSD no soportada ({version}).");
            bool esPSB = version == 2;

            fs.Seek(6, SeekOrigin.Current);
            // Document channel count; it decides how many row counts precede RLE data and whether
            // an alpha plane exists.
            ushort canales = LeerUInt16BE(br);
            int height = unchecked((int)LeerUInt32BE(br));
            int width = unchecked((int)LeerUInt32BE(br));
            ushort depth = LeerUInt16BE(br);
            ushort colorMode = LeerUInt16BE(br);

            if (width <= 0 || height <= 0 || width > 16384 || height > 16384)
                throw new InvalidDataException($"Dimensiones PSD fuera de rango ({width}×{height}).");

            if (depth != 8 && depth != 16)
                throw new NotSupportedException($"Solo se admiten PSD de 8 o 16 bits por canal (actual: {depth} bits).");

            if (colorMode != 1 && colorMode != 2 && colorMode != 3 && colorMode != 4)
                throw new NotSupportedException($"Modo de color PSD no soportado (código {colorMode}).");

            uint colorLen = LeerUInt32BE(br);
            byte[] palette = null;
            // A 768-byte table is read as 256 red, then 256 green, then 256 blue entries; other
            // tables are skipped.
            if (colorMode == 2 && colorLen == 768)
                palette = br.ReadBytes(768);
            else if (colorLen > 0)
                fs.Seek(colorLen, SeekOrigin.Current);

            uint imageResourcesLen = LeerUInt32BE(br);
            if (imageResourcesLen > 0) fs.Seek(imageResourcesLen, SeekOrigin.Current);

            ulong layerMaskLen = esPSB ? LeerUInt64BE(br) : LeerUInt32BE(br);
            long afterLayerMask = fs.Position + (long)layerMaskLen;

            bool tieneAlfaTransparencia = false;
            // Only the layer count is needed: a negative value marks the first extra channel as
            // merged transparency.
            if (layerMaskLen >= (esPSB ? 10UL : 6UL))
            {
                ulong layerInfoLen = esPSB ? LeerUInt64BE(br) : LeerUInt32BE(br);
                if (layerInfoLen >= 2)
                {
                    short layerCount = LeerInt16BE(br);
                    if (layerCount < 0) tieneAlfaTransparencia = true;
                }
            }

            // Jumps past the whole layer section regardless of how much was read.
            fs.Position = afterLayerMask;

            // Fewer than two bytes left means the file has no merged image data.
            if (fs.Position >= fs.Length - 2)
                throw new InvalidDataException("Este PSD no incluye vista compuesta. Guárdalo con 'Maximizar compatibilidad' o expórtalo a PNG.");

            ushort compression = LeerUInt16BE(br);
            if (compression != 0 && compression != 1)
                throw new NotSupportedException($"Compresión PSD no soportada ({compression}).");

            int bytesPorMuestra = depth / 8;
            int rowStride = width * bytesPorMuestra;

            int numeroCanalesVisuales;
            switch (colorMode)
            {
                case 1: numeroCanalesVisuales = 1; break;
                case 2: numeroCanalesVisuales = 1; break;
                case 3: numeroCanalesVisuales = 3; break;
                case 4: numeroCanalesVisuales = 4; break;
                default: numeroCanalesVisuales = 3; break;
            }
            // Number of planes to decode: colour planes plus one alpha plane when transparency is
            // flagged and present. RGB with 4 channels and the flag reads 4 planes; without the
            // flag the extra channel is ignored and 3 are read.
            int alphaIndex = tieneAlfaTransparencia && canales > numeroCanalesVisuales
                ? numeroCanalesVisuales + 1
                : Math.Min(canales, numeroCanalesVisuales);

            int[] rowLengths = null;
            if (compression == 1)
            {
                // RLE row counts for every channel come before any data, including channels that
                // are not decoded.
                int totalRows = canales * height;
                rowLengths = new int[totalRows];
                for (int i = 0; i < totalRows; i++)
                    rowLengths[i] = (int)(esPSB ? LeerUInt32BE(br) : LeerUInt16BE(br));
            }

            byte[] pixels = new byte[width * height * 4];
            // Alpha starts opaque so images without an alpha plane come out fully visible.
            for (int p = 3; p < pixels.Length; p += 4) pixels[p] = 255;
            byte[] cmykPlanes = colorMode == 4 ? new byte[width * height * 4] : null;

            byte[] planeRow = new byte[rowStride];
            bool algunPixelAlfaMayorQueCero = false;

            for (int c = 0; c < alphaIndex; c++)
            {
                for (int row = 0; row < height; row++)
                {
                    if (compression == 0)
                    {
                        int read = fs.Read(planeRow, 0, rowStride);
                        if (read < rowStride) Array.Clear(planeRow, read, rowStride - read);
                    }
                    else
                    {
                        int encodedLen = rowLengths[c * height + row];
                        byte[] encoded = br.ReadBytes(encodedLen);
                        DecodificarPackBits(encoded, planeRow);
                    }

                    int destRowOffset = row * width * 4;
                    if (colorMode == 3)
                    {
                        // Plane 0 goes to the red byte, 1 to green, 2 to blue and any later plane
                        // to alpha, matching BGRA layout.
                        int target = c == 0 ? 2 : c == 1 ? 1 : c == 2 ? 0 : 3;
                        for (int x = 0; x < width; x++)
                        {
                            byte val = planeRow[x * bytesPorMuestra];
                            pixels[destRowOffset + x * 4 + target] = val;
                            if (target == 3 && val > 0) algunPixelAlfaMayorQueCero = true;
                        }
                    }
                    else if (colorMode == 1)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            byte val = planeRow[x * bytesPorMuestra];
                            if (c == 0)
                            {
                                pixels[destRowOffset + x * 4 + 0] = val;
                                pixels[destRowOffset + x * 4 + 1] = val;
                                pixels[destRowOffset + x * 4 + 2] = val;
                            }
                            else
                            {
                                pixels[destRowOffset + x * 4 + 3] = val;
                                if (val > 0) algunPixelAlfaMayorQueCero = true;
                            }
                        }
                    }
                    else if (colorMode == 2 && palette != null)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            // Indexed rows are read one byte per pixel and looked up in the three
                            // palette runs.
                            byte val = planeRow[x];
                            if (c == 0)
                            {
                                pixels[destRowOffset + x * 4 + 2] = palette[val];
                                pixels[destRowOffset + x * 4 + 1] = palette[256 + val];
                                pixels[destRowOffset + x * 4 + 0] = palette[512 + val];
                            }
                            else
                            {
                                pixels[destRowOffset + x * 4 + 3] = val;
                                if (val > 0) algunPixelAlfaMayorQueCero = true;
                            }
                        }
                    }
                    else if (colorMode == 4 && cmykPlanes != null)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            byte val = planeRow[x * bytesPorMuestra];
                            if (c < 4)
                            {
                                cmykPlanes[destRowOffset + x * 4 + c] = val;
                            }
                            else
                            {
                                pixels[destRowOffset + x * 4 + 3] = val;
                                if (val > 0) algunPixelAlfaMayorQueCero = true;
                            }
                        }
                    }
                }
            }

            // Each output channel is the stored C, M or Y value scaled by the stored K value, e.g.
            // C 255 and K 128 give red 128.
            if (colorMode == 4 && cmykPlanes != null)
            {
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    int c = cmykPlanes[i];
                    int m = cmykPlanes[i + 1];
                    int y = cmykPlanes[i + 2];
                    int k = cmykPlanes[i + 3];
                    pixels[i + 2] = (byte)(c * k / 255);
                    pixels[i + 1] = (byte)(m * k / 255);
                    pixels[i + 0] = (byte)(y * k / 255);
                }
            }

            // A transparency plane that is zero everywhere would hide the whole image, so alpha is
            // reset to opaque.
            if (tieneAlfaTransparencia && alphaIndex > numeroCanalesVisuales && !algunPixelAlfaMayorQueCero)
            {
                for (int p = 3; p < pixels.Length; p += 4) pixels[p] = 255;
            }

            var img = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
            img.Freeze();
            return img;
        }

        /// <summary>
        /// PackBits decoder: header n from 0 to 127 copies n+1 literal bytes, n from -127 to -1
        /// repeats the next byte 1−n times, -128 is skipped. e.g. FE 41 writes 0x41 three times.
        /// Output stops at the destination length and any unfilled tail is zeroed.
        /// </summary>
        private static void DecodificarPackBits(byte[] origen, byte[] destino)
        {
            int src = 0, dst = 0;
            int srcLen = origen.Length, dstLen = destino.Length;
            while (src < srcLen && dst < dstLen)
            {
                sbyte header = (sbyte)origen[src++];
                if (header >= 0)
                {
                    int copy = Math.Min((int)header + 1, Math.Min(srcLen - src, dstLen - dst));
                    Buffer.BlockCopy(origen, src, destino, dst, copy);
                    src += copy; dst += copy;
                }
                else if (header != -128)
                {
                    if (src >= srcLen) break;
                    byte value = origen[src++];
                    int repeat = Math.Min(1 - (int)header, dstLen - dst);
                    for (int i = 0; i < repeat; i++) destino[dst++] = value;
                }
            }
            if (dst < dstLen) Array.Clear(destino, dst, dstLen - dst);
        }

        /// <summary>
        /// Big-endian readers built on single-byte reads; a truncated file raises
        /// EndOfStreamException from BinaryReader.
        /// </summary>
        private static ushort LeerUInt16BE(BinaryReader br) { byte b1 = br.ReadByte(); byte b0 = br.ReadByte(); return (ushort)((b1 << 8) | b0); }
        private static short LeerInt16BE(BinaryReader br) => (short)LeerUInt16BE(br);
        private static uint LeerUInt32BE(BinaryReader br) { byte b3 = br.ReadByte(); byte b2 = br.ReadByte(); byte b1 = br.ReadByte(); byte b0 = br.ReadByte(); return ((uint)b3 << 24) | ((uint)b2 << 16) | ((uint)b1 << 8) | b0; }
        /// <summary>
        /// Signed values are the unsigned bits reinterpreted, so 0xFFFFFFFF reads as -1.
        /// </summary>
        private static int LeerInt32BE(BinaryReader br) => (int)LeerUInt32BE(br);
        private static ulong LeerUInt64BE(BinaryReader br) { ulong hi = LeerUInt32BE(br); ulong lo = LeerUInt32BE(br); return (hi << 32) | lo; }

        /// <summary>
        /// Single-image version of the ZIP loader: the caller's loader supplies just the base.
        /// </summary>
        public static BitmapSource CargarDesdeZip(string rutaZip, Func<string, BitmapSource> cargadorPorRuta)
        {
            var resultado = CargarDesdeZipConCapas(rutaZip, ruta => new ResultadoPlantillaCapas { ImagenBase = cargadorPorRuta(ruta) });
            return resultado?.ImagenBase;
        }

        /// <summary>
        /// Picks the best template file in a ZIP, extracts it under a unique temporary name, hands
        /// that path to the loader and deletes it afterwards. The loader must finish reading before
        /// it returns, since the file is gone after the call.
        /// </summary>
        public static ResultadoPlantillaCapas CargarDesdeZipConCapas(string rutaZip, Func<string, ResultadoPlantillaCapas> cargadorConCapas)
        {
            if (string.IsNullOrWhiteSpace(rutaZip) || !File.Exists(rutaZip))
                throw new FileNotFoundException("No se encontró el archivo ZIP.", rutaZip);

            string[] extsValidas = { ".psd", ".psb", ".png", ".tga", ".dds", ".jpg", ".jpeg" };

            using var arch = ZipFile.OpenRead(rutaZip);

            // Leaves out directory entries (empty Name), empty files, metadata folders and "._"
            // resource-fork files, keeps only known image and PSD extensions, and sorts by score
            // and then size.
            var candidatas = arch.Entries
                .Where(e => !string.IsNullOrEmpty(e.Name) && e.Length > 0)
                .Where(e => !e.FullName.Contains("__MACOSX", StringComparison.OrdinalIgnoreCase))
                .Where(e => !e.Name.StartsWith("._", StringComparison.Ordinal))
                .Where(e => extsValidas.Contains(Path.GetExtension(e.Name).ToLowerInvariant()))
                .OrderByDescending(CalcularPuntuacionEntradaZip)
                .ThenByDescending(e => e.Length);

            var mejor = candidatas.FirstOrDefault();
            if (mejor == null)
                throw new InvalidDataException("El archivo .zip no contiene ninguna plantilla compatible (.psd, .png, .tga o .dds).");

            string ext = Path.GetExtension(mejor.Name).ToLowerInvariant();
            // A fresh GUID per call keeps concurrent loads from clashing; the extension is kept so
            // loaders can choose by it.
            string tmp = Path.Combine(Path.GetTempPath(), $"fensavex_tpl_{Guid.NewGuid():N}{ext}");
            try
            {
                mejor.ExtractToFile(tmp, overwrite: true);
                return cargadorConCapas(tmp);
            }
            finally
            {
                // Deletion failures are ignored so cleanup never hides the loader's result or
                // exception.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// Scores a ZIP entry by type and name, e.g. "car_body_template.psd" gets 40 + 15 + 8 = 63
        /// and "helmet.psd" gets 40 − 45 = −5. Keywords are plain substrings, so any name
        /// containing "ao" or "rim" is also marked down.
        /// </summary>
        private static int CalcularPuntuacionEntradaZip(ZipArchiveEntry entry)
        {
            string nombre = Path.GetFileNameWithoutExtension(entry.Name).ToLowerInvariant();
            string ext = Path.GetExtension(entry.Name).ToLowerInvariant();
            int score = ext switch { ".psd" or ".psb" => 40, ".png" => 25, ".tga" or ".dds" => 20, _ => 5 };

            if (nombre.Contains("template") || nombre.Contains("body") || nombre.Contains("livery") || nombre.Contains("paint")) score += 15;
            if (nombre.Contains("car") || nombre.Contains("skin")) score += 8;
            if (new[] { "helmet", "suit", "driver", "glove", "visor", "wheel", "rim", "tire", "tyre", "brake", "window", "glass", "windshield", "spec", "specular", "region", "mask", "normal", "rough", "metal", "ao", "preview", "thumb", "wire" }.Any(k => nombre.Contains(k))) score -= 45;
            return score;
        }

        /// <summary>
        /// Cache file name from simulator and car id with every character outside letters, digits,
        /// underscore and hyphen replaced by '_', e.g. "car 01/a" becomes "car_01_a"; a blank id
        /// gives an empty string.
        /// </summary>
        public static string ObtenerRutaCache(SimuladorEditor sim, string cocheId)
        {
            if (string.IsNullOrWhiteSpace(cocheId)) return "";
            string raw = sim + "_" + cocheId;
            string safe = Regex.Replace(raw, "[^a-zA-Z0-9_\\-]", "_");
            return Path.Combine(CarpetaCache, safe + ".png");
        }

        /// <summary>
        /// Returns the cached base path only when that file exists, otherwise null.
        /// </summary>
        public static string BuscarPlantillaEnCache(SimuladorEditor sim, string cocheId)
        {
            string ruta = ObtenerRutaCache(sim, cocheId);
            if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta)) return null;
            return ruta;
        }

        /// <summary>
        /// Saves only a base; any stale sibling layer files are deleted by the call below.
        /// </summary>
        public static void GuardarPlantillaEnCache(SimuladorEditor sim, string cocheId, BitmapSource imagen)
        {
            GuardarPlantillaEnCacheConCapas(sim, cocheId, imagen, null, null, null);
        }

        /// <summary>
        /// Writes the base and its three sibling PNGs, each capped at 2048 pixels. A missing extra
        /// deletes its old file so the cache never pairs a new base with old layers. All errors are
        /// swallowed.
        /// </summary>
        public static void GuardarPlantillaEnCacheConCapas(SimuladorEditor sim, string cocheId, BitmapSource imagenBase, BitmapSource detallesSuperior, BitmapSource wireframeUV, BitmapSource regionMap = null)
        {
            if (imagenBase == null || string.IsNullOrWhiteSpace(cocheId)) return;
            try
            {
                Directory.CreateDirectory(CarpetaCache);
                string ruta = ObtenerRutaCache(sim, cocheId);
                GuardarPngEscalado2048(imagenBase, ruta);

                // Path without its extension, used as prefix for the "_details", "_uv" and
                // "_region" siblings.
                string baseDir = Path.ChangeExtension(ruta, null);
                string detallesPath = baseDir + "_details.png";
                string wirePath = baseDir + "_uv.png";
                string regionPath = baseDir + "_region.png";

                if (detallesSuperior != null) GuardarPngEscalado2048(detallesSuperior, detallesPath);
                else if (File.Exists(detallesPath)) File.Delete(detallesPath);

                if (wireframeUV != null) GuardarPngEscalado2048(wireframeUV, wirePath);
                else if (File.Exists(wirePath)) File.Delete(wirePath);

                if (regionMap != null) GuardarPngEscalado2048(regionMap, regionPath);
                else if (File.Exists(regionPath)) File.Delete(regionPath);
            }
            catch { }
        }

        /// <summary>
        /// Loads the sibling layer PNGs next to a cached base by the same naming; any exception
        /// returns all three as null.
        /// </summary>
        public static (BitmapSource Detalles, BitmapSource UV, BitmapSource Region) CargarCapasExtraDeCache(string rutaArchivoCache)
        {
            if (string.IsNullOrWhiteSpace(rutaArchivoCache)) return (null, null, null);
            try
            {
                string baseDir = Path.ChangeExtension(rutaArchivoCache, null);
                string detallesPath = baseDir + "_details.png";
                string wirePath = baseDir + "_uv.png";
                string regionPath = baseDir + "_region.png";

                BitmapSource det = File.Exists(detallesPath) ? ProcesadorVinilos.CargarImagenArchivo(detallesPath) : null;
                BitmapSource wir = File.Exists(wirePath) ? ProcesadorVinilos.CargarImagenArchivo(wirePath) : null;
                BitmapSource reg = File.Exists(regionPath) ? ProcesadorVinilos.CargarImagenArchivo(regionPath) : null;
                return (det, wir, reg);
            }
            catch { return (null, null, null); }
        }

        /// <summary>
        /// Downscales so the longer side is 2048 before saving, e.g. 4096×3072 is saved at
        /// 2048×1536.
        /// </summary>
        private static void GuardarPngEscalado2048(BitmapSource img, string ruta)
        {
            BitmapSource aGuardar = img;
            if (img.PixelWidth > 2048 || img.PixelHeight > 2048)
            {
                double sc = 2048.0 / Math.Max(img.PixelWidth, img.PixelHeight);
                var scaled = new TransformedBitmap(img, new ScaleTransform(sc, sc));
                scaled.Freeze();
                aGuardar = scaled;
            }
            ProcesadorVinilos.GuardarComoPNG(aGuardar, ruta);
        }

        /// <summary>
        /// Finds a template file for a car: first the path stored on the car, then (for every
        /// simulator except the one with its own branch) the first .psd in the car folder, then the
        /// best-scoring file under per-simulator template folders. Returns null when nothing scores
        /// high enough.
        /// </summary>
        public static string BuscarPlantillaOficialEnDisco(SimuladorEditor sim, string rutaSim, CocheSimuladorInfo coche)
        {
            if (coche == null) return null;

            if (!string.IsNullOrWhiteSpace(coche.RutaPlantillaOficial) && File.Exists(coche.RutaPlantillaOficial))
                return coche.RutaPlantillaOficial;

            string[] exts = { ".psd", ".psb", ".png", ".tga", ".dds" };

            if (!string.IsNullOrWhiteSpace(coche.RutaCarpeta) && Directory.Exists(coche.RutaCarpeta) && sim != SimuladorEditor.ACC)
            {
                try
                {
                    var localPsd = Directory.GetFiles(coche.RutaCarpeta, "*.psd", SearchOption.TopDirectoryOnly).FirstOrDefault();
                    if (!string.IsNullOrEmpty(localPsd)) return localPsd;
                }
                catch { }
            }

            // Folders searched depend on the simulator; the first branch also includes a folder
            // beside the program.
            var dirsToScan = new List<string>();
            string prog = AppDomain.CurrentDomain.BaseDirectory;

            if (sim == SimuladorEditor.ACC)
            {
                dirsToScan.Add(Path.Combine(prog, "Templates", "ACC"));
                if (!string.IsNullOrWhiteSpace(rutaSim))
                {
                    dirsToScan.Add(Path.Combine(rutaSim, "Customs", "Templates"));
                    dirsToScan.Add(Path.Combine(rutaSim, "Templates"));
                }
            }
            else if (!string.IsNullOrWhiteSpace(rutaSim))
            {
                if (sim == SimuladorEditor.LeMansUltimate || sim == SimuladorEditor.rFactor2)
                {
                    if (sim == SimuladorEditor.LeMansUltimate) dirsToScan.Add(Path.Combine(rutaSim, "Support", "LiveryTemplates"));
                    dirsToScan.Add(Path.Combine(rutaSim, "Templates"));
                    dirsToScan.Add(Path.Combine(rutaSim, "UserData", "player", "Templates"));
                }
                else if (sim == SimuladorEditor.AMS2)
                {
                    dirsToScan.Add(Path.Combine(rutaSim, "Templates"));
                    dirsToScan.Add(Path.Combine(rutaSim, "Vehicles", "Textures", "CustomLiveries", "Templates"));
                }
                else if (sim == SimuladorEditor.iRacing)
                {
                    dirsToScan.Add(Path.Combine(rutaSim, "Templates"));
                }
            }

            // One simulator matches on the display name only; the others add the car id in front.
            string textoCoche = sim == SimuladorEditor.ACC
                ? (coche.NombreMostrado ?? "")
                : (coche.Id + " " + coche.NombreMostrado);
            string textoCocheNorm = NormalizarTextoBusqueda(textoCoche);
            var tokensCoche = ExtraerTokensIdentificativos(textoCocheNorm);
            // With no identifying tokens every candidate would score only on generic bonuses, so
            // the search gives up.
            if (tokensCoche.Count == 0) return null;

            // Primero identificamos las clases conocidas presentes en el vehículo seleccionado
            string[] clasesVehiculoConocidas = { "gt3", "gt4", "gt2", "cup", "trofeo", "challenge" };
            // Class words present in the car's text, matched as whole words.
            var clasesEnCoche = clasesVehiculoConocidas.Where(cl => Regex.IsMatch(textoCocheNorm, $@"\b{cl}\b")).ToList();

            string mejorRuta = null;
            int mejorPuntuacion = 0;

            foreach (var dir in dirsToScan.Where(Directory.Exists))
            {
                IEnumerable<string> files;
                try
                {
                    files = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories)
                                     .Where(f => exts.Contains(Path.GetExtension(f).ToLowerInvariant()));
                }
                catch { continue; }

                foreach (var candidato in files)
                {
                    // Files for parts other than the body are dropped before scoring.
                    string candNombreBase = Path.GetFileNameWithoutExtension(candidato).ToLowerInvariant();
                    
                    // Filtro duro de exclusión: Evitar falsos positivos de casco, botones, cristales o piezas sueltas
                    if (candNombreBase.Contains("helmet") || candNombreBase.Contains("suit") || candNombreBase.Contains("driver") ||
                        candNombreBase.Contains("window") || candNombreBase.Contains("glass") || candNombreBase.Contains("wheel") ||
                        candNombreBase.Contains("rim") || candNombreBase.Contains("region") || candNombreBase.Contains("sponsor") ||
                        candNombreBase.Contains("preview") || candNombreBase.Contains("thumb") || candNombreBase.Contains("normal") ||
                        candNombreBase.Contains("rough") || candNombreBase.Contains("metal") || candNombreBase.Contains("specular"))
                    {
                        continue;
                    }

                    string relPath = Path.GetRelativePath(dir, candidato);
                    // The relative path without extension is scored, so folder names count as well
                    // as the file name.
                    string textoCandidato = NormalizarTextoBusqueda(Path.ChangeExtension(relPath, null));

                    var tokensCandidato = ExtraerTokensIdentificativos(textoCandidato);
                    int score = 0;
                    bool coincidenciaEsenciaCuerpo = false;

                    // Each car token found earns 10 if it holds a digit and 5 otherwise; tokens of
                    // 4+ characters also match as substrings. e.g. car "xyz 720s" against
                    // "templates/xyz_720s_gt3_body.psd": xyz 5, 720s 10, plus later bonuses.
                    foreach (var token in tokensCoche)
                    {
                        if (tokensCandidato.Contains(token) || (token.Length >= 4 && textoCandidato.Contains(token)))
                        {
                            bool esNumero = token.Any(char.IsDigit);
                            score += esNumero ? 10 : 5;

                            // A matched numeric token of two or more characters is taken as a
                            // model match strong enough to accept the file on its own.
                            if (esNumero && token.Length >= 2) coincidenciaEsenciaCuerpo = true;
                        }
                    }

                    // Si el vehículo y el archivo indican clase (ej. gt3), se premia la coincidencia
                    // y se penaliza la contradicción.
                    if (clasesEnCoche.Count > 0)
                    {
                        // When both texts name a class, a shared class adds 6 and a conflicting
                        // one removes 14; files without a class are left neutral.
                        var clasesEnArchivo = clasesVehiculoConocidas.Where(cl => Regex.IsMatch(textoCandidato, $@"\b{cl}\b")).ToList();
                        if (clasesEnArchivo.Count > 0)
                        {
                            bool compatible = clasesEnCoche.Any(clCoche => clasesEnArchivo.Contains(clCoche));
                            if (compatible) score += 6;
                            else score -= 14; // Penalización por clase contradictoria (gt3 vs trofeo)
                        }
                    }

                    // Bonificaciones puntuales por afinidad en subcategorías numéricas (evo, 2015)
                    string[] extrasVariance = { "evo2", "evo", "2015", "2017", "2018", "2020", "v12", "v8" };
                    // Shared variant words add 4 each; "evo2" on only one side removes 4.
                    foreach (var ev in extrasVariance)
                    {
                        bool inCocheV = Regex.IsMatch(textoCocheNorm, $@"\b{ev}\b");
                        bool inCandV = Regex.IsMatch(textoCandidato, $@"\b{ev}\b");
                        if (inCocheV && inCandV) score += 4;
                        else if (inCocheV != inCandV && ev == "evo2") score -= 4; // Penalización si solo uno es evo2
                    }

                    // Small bonuses for body-like file names and for .psd files.
                    if (candNombreBase.Contains("ext_skin") || candNombreBase.Contains("body") || candNombreBase.Contains("livery") || candNombreBase.Contains("template")) score += 3;
                    if (candidato.EndsWith(".psd", StringComparison.OrdinalIgnoreCase)) score += 5;

                    // A file is accepted with a model number match or at least 10 points, and must
                    // beat the best so far strictly, so ties keep the first file found.
                    if (coincidenciaEsenciaCuerpo || score >= 10)
                    {
                        if (score > mejorPuntuacion)
                        {
                            mejorPuntuacion = score;
                            mejorRuta = candidato;
                        }
                    }
                }
            }

            return mejorRuta;
        }

        /// <summary>
        /// Lowercases, removes diacritics by decomposing to FormD and dropping combining marks,
        /// then expands one abbreviation word into a longer phrase so it matches either spelling.
        /// </summary>
        private static string NormalizarTextoBusqueda(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return "";
            string normalized = texto.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);
            foreach (char c in normalized)
            {
                var uc = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                if (uc != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(char.ToLowerInvariant(c));
            }
            string res = sb.ToString();
            return Regex.Replace(res, @"\bamr\b", "aston martin amr");
        }

        /// <summary>
        /// Splits on anything outside a–z and 0–9 and keeps tokens of at least two characters that
        /// are not generic or class words; e.g. "xyz 720s gt3 2020" gives {"xyz", "720s"}.
        /// </summary>
        private static HashSet<string> ExtraerTokensIdentificativos(string texto)
        {
            string[] stop = { "acc", "lmu", "rf2", "ams2", "car", "template", "skin", "livery", "body", "ext", "custom", "gt3", "gt4", "gt2", "lmgt3", "hypercar", "lmp2", "cup", "evo", "evo2", "racing", "team", "2018", "2019", "2020", "2021", "2022", "2023", "2024", "2025" };
            var t = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Regex.Matches((texto ?? "").ToLowerInvariant(), @"[a-z0-9]+"))
            {
                string token = m.Value;
                if (token.Length >= 2 && !stop.Contains(token)) t.Add(token);
            }
            return t;
        }
/// <summary>
/// Picks the folder the open dialog should start in: simulator-specific candidates in priority
/// order, the first existing non-empty one wins; then the user's Downloads folder; then the first
/// existing candidate even if empty; finally Documents.
/// </summary>
public static string ObtenerCarpetaInicialParaAbrir(SimuladorEditor sim, string rutaSim, CocheSimuladorInfo coche)
        {
            var candidatos = new List<string>();

            switch (sim)
            {
                case SimuladorEditor.AssettoCorsa:
                    if (coche != null && !string.IsNullOrWhiteSpace(coche.RutaCarpeta))
                    {
                        candidatos.Add(Path.Combine(coche.RutaCarpeta, "skins"));
                        candidatos.Add(coche.RutaCarpeta);
                    }
                    if (!string.IsNullOrWhiteSpace(rutaSim))
                        candidatos.Add(Path.Combine(rutaSim, "content", "cars"));
                    break;

                case SimuladorEditor.ACC:
                    if (!string.IsNullOrWhiteSpace(rutaSim))
                    {
                        candidatos.Add(Path.Combine(rutaSim, "Customs", "Templates"));
                        candidatos.Add(Path.Combine(rutaSim, "Customs", "Liveries"));
                        candidatos.Add(Path.Combine(rutaSim, "Customs"));
                    }
                    break;

                case SimuladorEditor.iRacing:
                    if (coche != null && !string.IsNullOrWhiteSpace(coche.RutaCarpeta))
                        candidatos.Add(coche.RutaCarpeta);
                    if (!string.IsNullOrWhiteSpace(rutaSim))
                        candidatos.Add(rutaSim);
                    break;

                case SimuladorEditor.AMS2:
                    if (coche != null && !string.IsNullOrWhiteSpace(coche.RutaCarpeta))
                        candidatos.Add(coche.RutaCarpeta);
                    if (!string.IsNullOrWhiteSpace(rutaSim))
                    {
                        candidatos.Add(Path.Combine(rutaSim, "Templates"));
                        candidatos.Add(EditorSkinsJuegos.ObtenerCarpetaOverridesAMS2(rutaSim));
                    }
                    break;

                case SimuladorEditor.LeMansUltimate:
                    if (!string.IsNullOrWhiteSpace(rutaSim))
                    {
                        candidatos.Add(EditorSkinsJuegos.ObtenerCarpetaTemplatesLMU(rutaSim));
                        candidatos.Add(EditorSkinsJuegos.ObtenerCarpetaCustomSkinsLMU(rutaSim));
                    }
                    break;

                case SimuladorEditor.rFactor2:
                    if (!string.IsNullOrWhiteSpace(rutaSim))
                        candidatos.Add(Path.Combine(rutaSim, "Templates"));
                    if (coche != null && !string.IsNullOrWhiteSpace(coche.RutaCarpeta))
                        candidatos.Add(coche.RutaCarpeta);
                    if (!string.IsNullOrWhiteSpace(rutaSim))
                        candidatos.Add(EditorSkinsJuegos.ObtenerCarpetaSettingsRF2(rutaSim));
                    break;

                case SimuladorEditor.AssettoCorsaRally:
                    if (!string.IsNullOrWhiteSpace(rutaSim))
                        candidatos.Add(EditorSkinsJuegos.ObtenerCarpetaTemplatesACR(rutaSim));
                    if (coche != null && !string.IsNullOrWhiteSpace(coche.RutaCarpeta))
                        candidatos.Add(coche.RutaCarpeta);
                    candidatos.Add(EditorSkinsJuegos.ObtenerCarpetaLiveriesACR());
                    break;
            }

            // Candidates must exist and hold at least one entry to be chosen in this first round.
            foreach (var c in candidatos)
            {
                if (CarpetaExisteConContenido(c))
                    return Path.GetFullPath(c);
            }

            // Downloads is preferred over empty candidate folders.
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(downloads)) return Path.GetFullPath(downloads);

            foreach (var c in candidatos)
            {
                if (!string.IsNullOrWhiteSpace(c) && Directory.Exists(c))
                    return Path.GetFullPath(c);
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>
        /// True only for an existing folder with at least one file or subfolder; access errors
        /// count as false.
        /// </summary>
        private static bool CarpetaExisteConContenido(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return false;
            try { return Directory.EnumerateFileSystemEntries(dir).Any(); }
            catch { return false; }
        }

        /// <summary>
        /// Returns the localized title and explanation shown when a car has no template yet.
        /// </summary>
        public static (string Titulo, string Razon) ObtenerTextoGuia(SimuladorEditor sim, string nombreCoche, string idioma)
        {
            // Picks the text for "en", "fr", "it" or "de"; any other code, null included, gives
            // Spanish.
            string L(string es, string en, string fr, string it, string de) => idioma switch
            {
                "en" => en, "fr" => fr, "it" => it, "de" => de, _ => es
            };

            string titulo = L($"Carga la plantilla 2D de {nombreCoche}", $"Load the 2D template for {nombreCoche}", $"Chargez le modèle 2D de {nombreCoche}", $"Carica il modello 2D di {nombreCoche}", $"Lade die 2D-Vorlage für {nombreCoche}");
            string razon;
            // Four simulators have their own explanation; every other simulator gets the default
            // text.
            switch (sim)
            {
                case SimuladorEditor.iRacing:
                    razon = L("iRacing cifra sus modelos 3D, pero te permite descargar la plantilla oficial (.PSD) de cada coche desde la app de iRacing (Paint Shop → Download Template).\n\nÁbrela aquí una sola vez (incluso en .ZIP sin descomprimir): FENSAVEX Studio Pro la recordará automáticamente cada vez que vuelvas a elegir este coche y exportará directo a .TGA.", 
                              "iRacing encrypts its 3D models, but lets you download the official .PSD template from the iRacing UI (Paint Shop → Download Template).\n\nOpen it here once (even inside its .ZIP): FENSAVEX Studio Pro will remember it automatically for this car and export directly to .TGA.", 
                              "Téléchargez le modèle officiel .PSD depuis iRacing (Paint Shop → Download Template) et ouvrez-le ici une seule fois : il sera mémorisé automatiquement.", 
                              "Scarica il modello ufficiale .PSD da iRacing (Paint Shop → Download Template) e aprilo qui una volta: verrà salvato automaticamente per questa auto.", 
                              "Lade die offizielle .PSD-Vorlage in iRacing (Paint Shop → Download Template) herunter und öffne sie hier einmalig: Sie wird automatisch gespeichert.");
                    break;
                case SimuladorEditor.ACC:
                    razon = L("ACC no almacena las plantillas 2D sueltas en el disco. Puedes abrir aquí cualquier plantilla oficial (.ZIP / .PSD / .PNG) o elegir una livery existente en 'SKIN BASE'.\n\nEn cuanto cargues la plantilla de este coche, quedará guardada automáticamente para futuras sesiones y exportarás en 1 clic a Customs\\Liveries.", 
                              "ACC does not store loose 2D templates on disk. Open any official template (.ZIP / .PSD / .PNG) here or pick an existing livery in 'BASE SKIN'.\n\nOnce loaded, FENSAVEX Studio Pro saves it automatically for this car and exports in 1 click to Customs\\Liveries.", 
                              "ACC ne stocke pas les modèles 2D sur le disque. Ouvrez un modèle (.ZIP / .PSD / .PNG) ici une fois : il sera mémorisé et exporté en 1 clic.", 
                              "ACC non salva i modelli 2D sul disco. Apri qui un modello (.ZIP / .PSD / .PNG) una volta: verrà memorizzato ed esportato con 1 clic.", 
                              "ACC speichert keine 2D-Vorlagen auf der Festplatte. Öffne hier einmalig eine Vorlage (.ZIP / .PSD / .PNG): Sie wird gespeichert und per 1-Klick exportiert.");
                    break;
                case SimuladorEditor.LeMansUltimate:
                    razon = L("No se encontró automáticamente la plantilla de este coche en 'Support\\LiveryTemplates' de Le Mans Ultimate.\n\nPulsa el botón para abrir su archivo .PSD o .TGA (están en Steam\\Le Mans Ultimate\\Support\\LiveryTemplates). Quedará memorizada en FENSAVEX Studio Pro.", 
                              "No template was automatically matched in Le Mans Ultimate's 'Support\\LiveryTemplates' folder.\n\nClick below to open its .PSD or .TGA file (located in Steam\\Le Mans Ultimate\\Support\\LiveryTemplates). It will be remembered automatically.", 
                              "Aucun modèle trouvé dans 'Support\\LiveryTemplates' de LMU. Ouvrez le fichier .PSD ou .TGA ci-dessous : il sera mémorisé automatiquement.", 
                              "Nessun modello trovato in 'Support\\LiveryTemplates' di LMU. Apri il file .PSD o .TGA qui sotto: verrà salvato automaticamente.", 
                              "Keine Vorlage in 'Support\\LiveryTemplates' von LMU gefunden. Öffne die .PSD- oder .TGA-Datei unten: Sie wird automatisch gespeichert.");
                    break;
                case SimuladorEditor.rFactor2:
                    razon = L("No se encontró automáticamente la plantilla en la carpeta 'Templates' de rFactor 2.\n\nAbre el archivo .PSD o .DDS del coche una vez: quedará guardado en caché para este modelo y se exportará con el prefijo 'alt_' listo para pista.", 
                              "No template was automatically matched in rFactor 2's 'Templates' folder.\n\nOpen the car's .PSD or .DDS template once: it will be cached for this car and exported with the required 'alt_' prefix.", 
                              "Ouvrez le modèle .PSD ou .DDS depuis le dossier 'Templates' de rFactor 2 une fois : il sera mis en cache automatiquement.", 
                              "Apri il modello .PSD o .DDS dalla cartella 'Templates' di rFactor 2 una volta: verrà salvato in cache automaticamente.", 
                              "Öffne die .PSD- oder .DDS-Vorlage aus dem 'Templates'-Ordner von rFactor 2 einmalig: Sie wird automatisch gespeichert.");
                    break;
                default:
                    razon = L("Este simulador empaqueta sus modelos 3D, por lo que necesita la plantilla 2D (.ZIP / .PSD / .PNG / .DDS) la primera vez que editas este coche.\n\nAl cargarla aquí, FENSAVEX Studio Pro la guarda automáticamente en caché para que la próxima vez aparezca al instante.", 
                              "This simulator packs its 3D models, so it needs the 2D template (.ZIP / .PSD / .PNG / .DDS) the first time you edit this car.\n\nOnce loaded, FENSAVEX Studio Pro caches it automatically so it opens right away next time.", 
                              "Ce simulateur chiffre ses modèles 3D. Chargez le modèle 2D (.ZIP / .PSD / .PNG / .DDS) une seule fois : il sera mémorisé automatiquement.", 
                              "Questo simulatore protegge i modelli 3D. Carica il modello 2D (.ZIP / .PSD / .PNG / .DDS) una volta: verrà salvato automaticamente.", 
                              "Dieser Simulator verschlüsselt seine 3D-Modelle. Lade die 2D-Vorlage (.ZIP / .PSD / .PNG / .DDS) einmalig: Sie wird automatisch gespeichert.");
                    break;
            }
            return (titulo, razon);
        }

        /// <summary>
        /// Result of background detection: the background flags per pixel, the base with background
        /// made transparent, and an opacity image that is opaque white where the car is.
        /// </summary>
        public class ResultadoMascaraFondo
        {
            public bool TieneMascaraValida { get; set; }
            public bool[] MascaraFondo { get; set; }
            public BitmapSource ImagenBaseSinFondo { get; set; }
            public BitmapSource MascaraOpacidad { get; set; }
        }

        /// <summary>
        /// Finds the background of a square BGRA image. With at least two transparent corners every
        /// low-alpha pixel is background; otherwise a colour shared by three corners is
        /// flood-filled from the border. A wireframe-derived outside mask can be added to or
        /// replace the result.
        /// </summary>
        public static ResultadoMascaraFondo DetectarYRecortarFondo(byte[] bgra2048, int size, BitmapSource wireframeFallback = null)
        {
            var resultado = new ResultadoMascaraFondo { TieneMascaraValida = false };
            // The buffer must hold size×size BGRA pixels.
            if (bgra2048 == null || bgra2048.Length < size * size * 4) return resultado;

            int total = size * size;
            int[] corners = { 0, size - 1, (size - 1) * size, total - 1 };
            int cornerAlpha = 0;
            // Alpha under 25 counts as transparent.
            foreach (int c in corners) { if (bgra2048[c * 4 + 3] < 25) cornerAlpha++; }

            bool fondoTransparente = cornerAlpha >= 2;
            bool[] mascara = new bool[total];
            int encontrados = 0;

            if (fondoTransparente)
            {
                for (int i = 0; i < total; i++)
                {
                    if (bgra2048[i * 4 + 3] < 25) { mascara[i] = true; encontrados++; }
                }
            }
            else
            {
                byte bgB = 0, bgG = 0, bgR = 0;

                // A pixel matches the background when nearly transparent or within 24 of the
                // background colour in every channel.
                bool EsColorFondo(int idx)
                {
                    int o = idx * 4;
                    if (bgra2048[o + 3] < 25) return true;
                    return Math.Abs(bgra2048[o + 0] - bgB) <= 24 && Math.Abs(bgra2048[o + 1] - bgG) <= 24 && Math.Abs(bgra2048[o + 2] - bgR) <= 24;
                }

                bool detectado = false;
                // Each corner in turn is tested against all four (itself included); the first that
                // agrees with at least three within 20 per channel gives the average of those as
                // the background colour.
                for (int con = 0; con < 4 && !detectado; con++)
                {
                    int pI = corners[con] * 4;
                    int coinidencias = 0; int ob0 = 0, ob1 = 0, ob2 = 0, cuenta = 0;
                    for (int cain = 0; cain < 4; cain++)
                    {
                        int cInd = corners[cain] * 4;
                        if (Math.Abs(bgra2048[pI] - bgra2048[cInd]) <= 20 && Math.Abs(bgra2048[pI + 1] - bgra2048[cInd + 1]) <= 20 && Math.Abs(bgra2048[pI + 2] - bgra2048[cInd + 2]) <= 20)
                        {
                            coinidencias++; ob0 += bgra2048[cInd]; ob1 += bgra2048[cInd + 1]; ob2 += bgra2048[cInd + 2]; cuenta++;
                        }
                    }
                    if (coinidencias >= 3) { bgB = (byte)(ob0 / cuenta); bgG = (byte)(ob1 / cuenta); bgR = (byte)(ob2 / cuenta); detectado = true; }
                }

                if (detectado)
                {
                    // Breadth-first fill from every border pixel; the queue can hold every pixel
                    // because the mask check lets each be queued once.
                    int[] cola = new int[total];
                    int header = 0, tail = 0;
                    void Encolar(int ei, int ej) { int px = ej * size + ei; if (!mascara[px] && EsColorFondo(px)) { mascara[px] = true; cola[tail++] = px; } }

                    // Seeds the top and bottom rows, then the left and right columns without their
                    // corners.
                    for (int e = 0; e < size; e++) { Encolar(e, 0); Encolar(e, size - 1); }
                    for (int e = 1; e < size - 1; e++) { Encolar(0, e); Encolar(size - 1, e); }

                    while (header < tail)
                    {
                        int curr = cola[header++]; int ei = curr % size; int ej = curr / size;
                        if (ei > 0) { int n = curr - 1; if (!mascara[n] && EsColorFondo(n)) { mascara[n] = true; cola[tail++] = n; } }
                        if (ei + 1 < size) { int n = curr + 1; if (!mascara[n] && EsColorFondo(n)) { mascara[n] = true; cola[tail++] = n; } }
                        if (ej > 0) { int n = curr - size; if (!mascara[n] && EsColorFondo(n)) { mascara[n] = true; cola[tail++] = n; } }
                        if (ej + 1 < size) { int n = curr + size; if (!mascara[n] && EsColorFondo(n)) { mascara[n] = true; cola[tail++] = n; } }
                    }
                    // Every queued pixel is background, so the queue length is the count.
                    encontrados = tail;
                }
            }

            // Valid between 3 % and 72 % of the image; at 2048 that is between 125 830 and 3 019
            // 898 pixels.
            bool validoFondo = encontrados >= total * 0.03 && encontrados <= total * 0.72;
            // A near-white background covering over half of an opaque image is rejected, since it
            // may be unpainted car body rather than background.
            if (validoFondo && !fondoTransparente && encontrados > total * 0.5)
            {
                int c0 = corners[0] * 4;
                if (bgra2048[c0] >= 235 && bgra2048[c0 + 1] >= 235 && bgra2048[c0 + 2] >= 235) validoFondo = false;
            }

            // Wireframe-based outside mask, or null when no wireframe is given or it gives no
            // plausible result.
            bool[] exteriorCoche = (wireframeFallback != null) ? CalcularMascaraExteriorDesdeWireframe(size, wireframeFallback) : null;

            if (validoFondo)
            {
                if (exteriorCoche != null)
                {
                    // Counts kept pixels and those among them that the wireframe marks as outside;
                    // when at least 20 % are, the wireframe's outside is added to the background
                    // mask.
                    int totalFondo = 0, soloArrastrado = 0;
                    for (int i = 0; i < total; i++)
                    {
                        if (!mascara[i]) { totalFondo++; if (exteriorCoche[i]) soloArrastrado++; }
                    }
                    if (totalFondo > 0 && soloArrastrado >= totalFondo * 0.20)
                    {
                        for (int i = 0; i < total; i++) { if (exteriorCoche[i]) mascara[i] = true; }
                    }
                }
                return ConstruirResultadoMascara(bgra2048, size, mascara);
            }
            else if (exteriorCoche != null)
            {
                // Without a valid colour background the wireframe mask alone is used.
                return ConstruirResultadoMascara(bgra2048, size, exteriorCoche);
            }

            return resultado;
        }

        /// <summary>
        /// Builds an outside-of-car mask from a UV wireframe: scales it to size, marks
        /// half-resolution cells holding any line pixel as walls, floods from the grid border and
        /// expands the flooded cells back to full size. Returns null for images under 64 pixels, on
        /// errors, or when the outside covers under 5 % or over 94 % of cells.
        /// </summary>
        private static bool[] CalcularMascaraExteriorDesdeWireframe(int size, BitmapSource wireframeUV)
        {
            if (wireframeUV == null || size < 64) return null;
            try
            {
                BitmapSource img = wireframeUV;
                if (img.PixelWidth != size || img.PixelHeight != size)
                {
                    double sx = (double)size / Math.Max(1, img.PixelWidth);
                    double sy = (double)size / Math.Max(1, img.PixelHeight);
                    var t = new TransformedBitmap(img, new ScaleTransform(sx, sy));
                    t.Freeze();
                    img = t;
                }
                if (img.Format != PixelFormats.Bgra32)
                {
                    var f = new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0);
                    f.Freeze();
                    img = f;
                }
                byte[] px = new byte[size * size * 4];
                img.CopyPixels(px, size * 4, 0);

                int gSize = size / 2;
                int total = gSize * gSize;
                bool[] wall = new bool[total];
                // Two cells at each edge are never walls so the flood can run all round the
                // border.
                for (int gy = 2; gy < gSize - 2; gy++)
                {
                    int yF = gy * 2;
                    int rowA = yF * size;
                    int rowB = (yF + 1) * size;
                    int gRow = gy * gSize;
                    for (int gx = 2; gx < gSize - 2; gx++)
                    {
                        int xF = gx * 2;
                        // A cell is a wall if any of its 2×2 pixels has alpha of 14 or more.
                        if (px[(rowA + xF) * 4 + 3] >= 14 || px[(rowA + xF + 1) * 4 + 3] >= 14 || px[(rowB + xF) * 4 + 3] >= 14 || px[(rowB + xF + 1) * 4 + 3] >= 14)
                            wall[gRow + gx] = true;
                    }
                }

                bool[] bgGrid = new bool[total];
                int[] cola = new int[total];
                int head = 0, tail = 0;
                // Queues a cell once, and only if it is not a wall.
                void Encolar(int gx, int gy) { int idx = gy * gSize + gx; if (!bgGrid[idx] && !wall[idx]) { bgGrid[idx] = true; cola[tail++] = idx; } }

                for (int x = 0; x < gSize; x++) { Encolar(x, 0); Encolar(x, gSize - 1); }
                for (int y = 1; y < gSize - 1; y++) { Encolar(0, y); Encolar(gSize - 1, y); }

                while (head < tail)
                {
                    int curr = cola[head++]; int gx = curr % gSize; int gy = curr / gSize;
                    if (gx > 0) { int n = curr - 1; if (!bgGrid[n] && !wall[n]) { bgGrid[n] = true; cola[tail++] = n; } }
                    if (gx + 1 < gSize) { int n = curr + 1; if (!bgGrid[n] && !wall[n]) { bgGrid[n] = true; cola[tail++] = n; } }
                    if (gy > 0) { int n = curr - gSize; if (!bgGrid[n] && !wall[n]) { bgGrid[n] = true; cola[tail++] = n; } }
                    if (gy + 1 < gSize) { int n = curr + gSize; if (!bgGrid[n] && !wall[n]) { bgGrid[n] = true; cola[tail++] = n; } }
                }

                double ratio = (double)tail / total;
                if (ratio < 0.05 || ratio > 0.94) return null;

                bool[] result = new bool[size * size];
                for (int y = 0; y < size; y++)
                {
                    int gy = y >> 1;
                    int fRow = y * size;
                    // Each half-resolution cell covers a 2×2 block of the full mask.
                    for (int x = 0; x < size; x++) result[fRow + x] = bgGrid[gy * gSize + (x >> 1)];
                }
                return result;
            }
            catch { return null; }
        }

        /// <summary>
        /// Copies the source with background alpha set to 0 and builds an opacity image that is
        /// opaque white on kept pixels and fully transparent elsewhere.
        /// </summary>
        private static ResultadoMascaraFondo ConstruirResultadoMascara(byte[] bgra2048, int size, bool[] mascara)
        {
            int total = size * size;
            byte[] outBase = new byte[bgra2048.Length];
            Buffer.BlockCopy(bgra2048, 0, outBase, 0, bgra2048.Length);

            byte[] outOpacity = new byte[bgra2048.Length];

            for (int i = 0; i < total; i++)
            {
                int o = i * 4;
                if (mascara[i]) outBase[o + 3] = 0;
                else { outOpacity[o + 0] = 255; outOpacity[o + 1] = 255; outOpacity[o + 2] = 255; outOpacity[o + 3] = 255; }
            }

            BitmapSource fBase = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, outBase, size * 4); fBase.Freeze();
            BitmapSource fMask = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, outOpacity, size * 4); fMask.Freeze();
            return new ResultadoMascaraFondo { TieneMascaraValida = true, MascaraFondo = mascara, ImagenBaseSinFondo = fBase, MascaraOpacidad = fMask };
        }

        /// <summary>
        /// Turns a line image into a template: lines become white with alpha from their brightness,
        /// drawn at outSize×outSize by keeping the brightest source pixel per box. The base is
        /// transparent white for windows and opaque near-white otherwise. Without any line the
        /// original image is returned as base only.
        /// </summary>
        public static ResultadoPlantillaCapas CrearPlantillaDesdeWireframeACR(BitmapSource img, bool esVentana, int outSize = 2048)
        {
            if (img == null) return new ResultadoPlantillaCapas();

            BitmapSource work = img.Format == PixelFormats.Bgra32 ? img : new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0);
            int w = work.PixelWidth, h = work.PixelHeight;
            int stride = w * 4;
            byte[] srcPx = new byte[h * stride];
            work.CopyPixels(srcPx, stride, 0);

            byte[] outPx = new byte[outSize * outSize * 4];
            bool algunaLinea = false;

            for (int oy = 0; oy < outSize; oy++)
            {
                // Source rows for output row oy; Max keeps at least one row when the source is
                // smaller than the output.
                int y0 = (int)((long)oy * h / outSize);
                int y1 = Math.Max(y0 + 1, (int)(((long)(oy + 1) * h) / outSize));
                int outOffset = oy * outSize * 4;

                for (int ox = 0; ox < outSize; ox++)
                {
                    int x0 = (int)((long)ox * w / outSize);
                    int x1 = Math.Max(x0 + 1, (int)(((long)(ox + 1) * w) / outSize));

                    int maxLum = 0;
                    for (int sy = y0; sy < y1; sy++)
                    {
                        int rowOff = sy * stride;
                        for (int sx = x0; sx < x1; sx++)
                        {
                            int o = rowOff + sx * 4;
                            int a = srcPx[o + 3];
                            if (a < 20) continue;
                            int lum = Math.Max(srcPx[o], Math.Max(srcPx[o + 1], srcPx[o + 2]));
                            // Partly transparent pixels count less, e.g. brightness 200 at alpha
                            // 128 counts as 100.
                            if (a < 255) lum = lum * a / 255;
                            if (lum > maxLum) maxLum = lum;
                        }
                    }

                    // Line alpha is brightness × 1.45, e.g. 100 gives 145 and 176 or more gives
                    // 255; below 28 the pixel stays empty.
                    if (maxLum >= 28)
                    {
                        int p = outOffset + ox * 4;
                        outPx[p + 0] = 255;
                        outPx[p + 1] = 255;
                        outPx[p + 2] = 255;
                        outPx[p + 3] = (byte)Math.Clamp((int)Math.Round(maxLum * 1.45), 0, 255);
                        algunaLinea = true;
                    }
                }
            }

            if (!algunaLinea) return new ResultadoPlantillaCapas { ImagenBase = img };

            var mascara = BitmapSource.Create(outSize, outSize, 96, 96, PixelFormats.Bgra32, null, outPx, outSize * 4);
            mascara.Freeze();

            byte[] baseBuf = new byte[outSize * outSize * 4];
            if (esVentana)
            {
                for (int i = 0; i < baseBuf.Length; i += 4) { baseBuf[i + 0] = 255; baseBuf[i + 1] = 255; baseBuf[i + 2] = 255; baseBuf[i + 3] = 0; }
            }
            else
            {
                for (int i = 0; i < baseBuf.Length; i += 4) { baseBuf[i + 0] = 248; baseBuf[i + 1] = 248; baseBuf[i + 2] = 248; baseBuf[i + 3] = 255; }
            }
            var baseLisa = BitmapSource.Create(outSize, outSize, 96, 96, PixelFormats.Bgra32, null, baseBuf, outSize * 4);
            baseLisa.Freeze();

            return new ResultadoPlantillaCapas
            {
                ImagenBase = baseLisa,
                ImagenWireframeUV = mascara,
                TieneCapasSeparadas = true
            };
        }

        /// <summary>
        /// Hue in degrees 0–360, chroma, luma with weights 77/150/29 (sum 256) and saturation as
        /// chroma over the largest channel. e.g. pure red gives hue 0, chroma 255, luma 76 and
        /// saturation 1; pure green gives hue 120.
        /// </summary>
        private static void CalcularTonoYLum(byte r, byte g, byte b, out float hue, out int chroma, out int lum, out float satPct)
        {
            int maxC = r > g ? (r > b ? r : b) : (g > b ? g : b);
            int minC = r < g ? (r < b ? r : b) : (g < b ? g : b);
            chroma = maxC - minC;
            lum = (r * 77 + g * 150 + b * 29) >> 8;
            satPct = maxC > 0 ? (float)chroma / maxC : 0f;

            if (chroma == 0) { hue = 0; return; }

            float hTemp;
            // The float remainder keeps the sign, so e.g. (255, 0, 128) gives −0.50 × 60 ≈ −30,
            // turned into 330 below.
            if (maxC == r) hTemp = (((float)(g - b) / chroma) % 6f);
            else if (maxC == g) hTemp = ((float)(b - r) / chroma) + 2f;
            else hTemp = ((float)(r - g) / chroma) + 4f;
            
            hue = hTemp * 60f;
            if (hue < 0) hue += 360f;
        }

        /// <summary>
        /// Distance around the colour wheel, e.g. 350 and 10 are 20 apart.
        /// </summary>
        private static float DiferenciaHue(float h1, float h2)
        {
            float diff = Math.Abs(h1 - h2);
            return diff > 180f ? 360f - diff : diff;
        }

        /// <summary>
        /// Fill without a base template, so matching uses only the paint layer.
        /// </summary>
        public static bool RellenarSeccionInteligente(byte[] pinturaBytes, int size, int startX, int startY, Color color, double opacidad, int tolerancia, bool[] mascaraFondo)
        {
            return RellenarSeccionInteligente(pinturaBytes, null, size, startX, startY, color, opacidad, tolerancia, mascaraFondo);
        }

        /// <summary>
        /// Flood-fills a connected region of the paint layer with a colour. On painted pixels it
        /// matches similar paint; on empty paint with a base it matches by the template's base
        /// colour, stepping over thin UV lines and shading the fill by base brightness; on empty
        /// paint without a base it fills all connected empty pixels. Returns false only for a start
        /// outside the image, on background, or already at the target colour.
        /// </summary>
        public static bool RellenarSeccionInteligente(byte[] pinturaBytes, byte[] baseBytes, int size, int startX, int startY, Color color, double opacidad, int tolerancia, bool[] mascaraFondo)
        {
            if (pinturaBytes == null || startX < 0 || startX >= size || startY < 0 || startY >= size) return false;

            int total = size * size;
            int idx0 = startY * size + startX;
            // mascaraFondo must hold size×size entries; background pixels can never be filled.
            if (mascaraFondo != null && mascaraFondo[idx0]) return false;

            int off0 = idx0 * 4;
            byte srcB = pinturaBytes[off0 + 0];
            byte srcG = pinturaBytes[off0 + 1];
            byte srcR = pinturaBytes[off0 + 2];
            byte srcA = pinturaBytes[off0 + 3];
            // Paint alpha under 15 counts as empty.
            bool origenVacio = srcA < 15;

            double opNormalizada = Math.Clamp(opacidad, 0.01, 1.0);
            // e.g. opacity 0.5 gives alpha 128, since Math.Round sends 127.5 to the even 128.
            byte targetInitAlpha = (byte)Math.Round(opNormalizada * 255);

            // Re-filling a pixel that already has the colour at full opacity (within 2 per
            // channel) would change nothing.
            if (!origenVacio && opNormalizada >= 0.99 && Math.Abs(srcB - color.B) <= 2 && Math.Abs(srcG - color.G) <= 2 && Math.Abs(srcR - color.R) <= 2 && Math.Abs(srcA - targetInitAlpha) <= 2) return false;

            bool baseDisponible = baseBytes != null && baseBytes.Length >= total * 4;
            bool usarBase = origenVacio && baseDisponible;

            byte modeBaseR = 0, modeBaseG = 0, modeBaseB = 0;
            float baseHue = 0;
            int baseChroma = 0, baseLum = 128;
            float baseSatPct = 0;
            bool esBaseColoreada = false;

            // Reference base colour is the per-channel median of the 3×3 neighbours that are not
            // background, so a click on a thin line still reads the surrounding body colour.
            if (baseDisponible)
            {
                var vecR = new List<byte>(9); var vecG = new List<byte>(9); var vecB = new List<byte>(9);
                for (int sy = startY - 1; sy <= startY + 1; sy++)
                {
                    if (sy < 0 || sy >= size) continue;
                    for (int sx = startX - 1; sx <= startX + 1; sx++)
                    {
                        if (sx < 0 || sx >= size) continue;
                        int nIdx = sy * size + sx;
                        if (mascaraFondo != null && mascaraFondo[nIdx]) continue;
                        int nOff = nIdx * 4;
                        vecR.Add(baseBytes[nOff + 2]); vecG.Add(baseBytes[nOff + 1]); vecB.Add(baseBytes[nOff + 0]);
                    }
                }
                if (vecR.Count > 0)
                {
                    vecR.Sort(); vecG.Sort(); vecB.Sort();
                    int mid = vecR.Count / 2;
                    modeBaseR = vecR[mid]; modeBaseG = vecG[mid]; modeBaseB = vecB[mid];
                }
                else
                {
                    modeBaseR = baseBytes[off0 + 2]; modeBaseG = baseBytes[off0 + 1]; modeBaseB = baseBytes[off0 + 0];
                }

                CalcularTonoYLum(modeBaseR, modeBaseG, modeBaseB, out baseHue, out baseChroma, out baseLum, out baseSatPct);
                // Coloured base: chroma at least 22 and saturation at least 18 %; otherwise it is
                // matched as a neutral tone by luma.
                esBaseColoreada = (baseChroma >= 22 && baseSatPct >= 0.18f);
            }

            CalcularTonoYLum(srcR, srcG, srcB, out float srcHue, out int srcChroma, out int srcLum, out float srcSatPct);
            bool esPinturaColoreada = !origenVacio && srcChroma >= 22 && srcSatPct >= 0.18f;

            // Tolerance is clamped to 8–130. At tol 40 the hue limit is 18 + 14 = 32 degrees and
            // the neutral luma limit 40 × 1.35 + 16 = 70; at tol 130 they clamp to 52 and 115.
            int tol = Math.Clamp(tolerancia, 8, 130);
            float tolHue = Math.Clamp(18f + tol * 0.35f, 20f, 52f);
            int tolLumNeutro = Math.Clamp((int)(tol * 1.35 + 16), 24, 115);

            // Pixel state: 0 unvisited, 1 reached by the fill, 2 line pixel closed by the bridging
            // pass.
            byte[] estado = new byte[total];
            int[] cola = new int[total];
            int header = 0, tail = 0;

            // Decides whether a pixel belongs to the region, using the rule picked by the start
            // pixel: empty paint matched through the base colour, or painted pixels matched by hue
            // or by luma.
            bool CoincidePixel(int idx)
            {
                if (mascaraFondo != null && mascaraFondo[idx]) return false;
                int off = idx * 4;
                byte targetA = pinturaBytes[off + 3];

                if (origenVacio)
                {
                    if (targetA >= 15) return false;
                    if (!usarBase) return true;

                    byte tarBase_B = baseBytes[off + 0];
                    byte tarBase_G = baseBytes[off + 1];
                    byte tarBase_R = baseBytes[off + 2];

                    CalcularTonoYLum(tarBase_R, tarBase_G, tarBase_B, out float tarBaseHue, out int tarBaseChr, out int tarBaseLum, out float tarBaseSat);

                    if (esBaseColoreada)
                    {
                        // For a coloured base, very dark, bright grey and weakly coloured base
                        // pixels are boundaries; the rest match within the hue limit.
                        if (tarBaseLum < 18) return false;
                        if (tarBaseLum > 195 && tarBaseChr < 28) return false;
                        if (tarBaseChr < 16 || tarBaseSat < 0.15f) return false;
                        return DiferenciaHue(tarBaseHue, baseHue) <= tolHue;
                    }
                    else
                    {
                        // For a neutral base, coloured base pixels stop the fill (limit 26 + tol/4
                        // in integer division) and luma must stay within the neutral limit; a
                        // brighter base also rejects pixels much darker than itself.
                        if (tarBaseChr > 26 + tol / 4) return false;
                        if (baseLum > 70 && tarBaseLum < Math.Max(32, baseLum - tolLumNeutro)) return false;
                        return Math.Abs(tarBaseLum - baseLum) <= tolLumNeutro;
                    }
                }
                else
                {
                    // Painted pixels must be visible and within max(40, tol) of the start alpha.
                    if (targetA < 15 || Math.Abs(targetA - srcA) > Math.Max(40, tol)) return false;

                    byte tarR = pinturaBytes[off + 2];
                    byte tarG = pinturaBytes[off + 1];
                    byte tarB = pinturaBytes[off + 0];

                    CalcularTonoYLum(tarR, tarG, tarB, out float tarHue, out int tarChr, out int tarLum, out float tarSat);

                    if (esPinturaColoreada)
                    {
                        return tarChr >= 14 && tarSat >= 0.14f && DiferenciaHue(tarHue, srcHue) <= tolHue;
                    }
                    else
                    {
                        if (tarChr > 28) return false;
                        return Math.Abs(tarLum - srcLum) <= tolLumNeutro;
                    }
                }
            }

            // A pixel the fill may step over: empty paint, not background, not a bright neutral
            // line on a darker base, not near-black on a lighter base, and if strongly coloured
            // then close to the base hue.
            bool EsLineaMallaUVSegura(int idx)
            {
                if (!usarBase) return false;
                if (mascaraFondo != null && mascaraFondo[idx]) return false;
                if (pinturaBytes[idx * 4 + 3] >= 15) return false; 
                
                int off = idx * 4;
                byte b = baseBytes[off + 0];
                byte g = baseBytes[off + 1];
                byte r = baseBytes[off + 2];

                CalcularTonoYLum(r, g, b, out float tarBaseHue, out int tarBaseChr, out int tarBaseLum, out float tarBaseSat);

                if (baseLum < 185 && tarBaseLum > 175 && tarBaseChr < 32) return false;
                if (baseLum > 45 && tarBaseLum < 28) return false; 
                
                if (tarBaseChr >= 34 && tarBaseSat >= 0.22f)
                {
                    if (!esBaseColoreada) return false;
                    if (DiferenciaHue(tarBaseHue, baseHue) > tolHue + 14f) return false;
                }

                return true;
            }

            // Tries a neighbour; if it does not match but is a crossable line pixel, looks 2 and 3
            // steps further in the same direction and queues the first matching pixel, so the fill
            // jumps lines up to two pixels thick. The line pixels themselves stay 0 here.
            void IntentarEncolarConPuente(int cx, int cy, int dx, int dy)
            {
                int nx = cx + dx, ny = cy + dy;
                if (nx < 0 || nx >= size || ny < 0 || ny >= size) return;
                int nIdx = ny * size + nx;
                if (estado[nIdx] != 0) return;

                if (CoincidePixel(nIdx))
                {
                    estado[nIdx] = 1; cola[tail++] = nIdx;
                }
                else if (usarBase && EsLineaMallaUVSegura(nIdx))
                {
                    // The search stops at the image edge, at background or at the first pixel that
                    // is neither matching nor crossable.
                    for (int r = 2; r <= 3; r++)
                    {
                        int rx = cx + dx * r, ry = cy + dy * r;
                        if (rx < 0 || rx >= size || ry < 0 || ry >= size) break;
                        int rIdx = ry * size + rx;
                        if (mascaraFondo != null && mascaraFondo[rIdx]) break;
                        if (estado[rIdx] == 0 && CoincidePixel(rIdx))
                        {
                            estado[rIdx] = 1; cola[tail++] = rIdx;
                            break;
                        }
                        else if (!EsLineaMallaUVSegura(rIdx)) break;
                    }
                }
            }

            // The start pixel is always filled, even if it would not match its own rule.
            estado[idx0] = 1;
            cola[tail++] = idx0;

            // With a base, neighbours of the start are seeded too so a start on a line pixel still
            // reaches the body around it.
            if (usarBase)
            {
                for (int sy = -1; sy <= 1; sy++)
                {
                    int nyA = startY + sy; if (nyA < 0 || nyA >= size) continue;
                    for (int sx = -1; sx <= 1; sx++)
                    {
                        int nxA = startX + sx; if (nxA < 0 || nxA >= size) continue;
                        int nIdxA = nyA * size + nxA;
                        if (estado[nIdxA] == 0 && CoincidePixel(nIdxA)) { estado[nIdxA] = 1; cola[tail++] = nIdxA; }
                    }
                }
            }

            // Bounding box of everything reached, used to limit the later passes.
            int minX = startX, maxX = startX, minY = startY, maxY = startY;

            while (header < tail)
            {
                int curr = cola[header++];
                int ex = curr % size, ey = curr / size;
                if (ex < minX) minX = ex; if (ex > maxX) maxX = ex;
                if (ey < minY) minY = ey; if (ey > maxY) maxY = ey;

                IntentarEncolarConPuente(ex, ey, -1, 0);
                IntentarEncolarConPuente(ex, ey, 1, 0);
                IntentarEncolarConPuente(ex, ey, 0, -1);
                IntentarEncolarConPuente(ex, ey, 0, 1);
            }

            // After a fill of more than 20 pixels, crossable line pixels with filled pixels on
            // both sides (horizontally or vertically with a gap of up to 2, or diagonally) become
            // state 2. The scan keeps 2 pixels from every edge so the ±2 offsets stay inside the
            // image.
            if (usarBase && tail > 20)
            {
                int scanX1 = Math.Max(2, minX), scanX2 = Math.Min(size - 3, maxX);
                int scanY1 = Math.Max(2, minY), scanY2 = Math.Min(size - 3, maxY);
                var indicesPuenteCerrado = new List<int>();

                for (int ey = scanY1; ey <= scanY2; ey++)
                {
                    int rowOff = ey * size;
                    for (int ex = scanX1; ex <= scanX2; ex++)
                    {
                        int idx = rowOff + ex;
                        if (estado[idx] != 0) continue;
                        if (!EsLineaMallaUVSegura(idx)) continue;

                        bool horizontal = (estado[idx - 1] == 1 && (estado[idx + 1] == 1 || estado[idx + 2] == 1)) || (estado[idx - 2] == 1 && estado[idx + 1] == 1);
                        bool vertical = (estado[idx - size] == 1 && (estado[idx + size] == 1 || estado[idx + size * 2] == 1)) || (estado[idx - size * 2] == 1 && estado[idx + size] == 1);
                        bool ul = estado[idx - size - 1] == 1 && estado[idx + size + 1] == 1;
                        bool ur = estado[idx - size + 1] == 1 && estado[idx + size - 1] == 1;

                        if (horizontal || vertical || ul || ur) indicesPuenteCerrado.Add(idx);
                    }
                }
                // States are set after the scan so closed pixels cannot chain further closures in
                // the same pass.
                foreach (int iDest in indicesPuenteCerrado) estado[iDest] = 2;
            }

            int minXa = Math.Max(0, minX), maxXa = Math.Min(size - 1, maxX);
            int minYa = Math.Max(0, minY), maxYa = Math.Min(size - 1, maxY);
            // Reference brightness for shading, at least 30 so very dark bases do not divide by
            // near-zero.
            double refLum = Math.Max(30.0, baseLum);

            for (int ya = minYa; ya <= maxYa; ya++)
            {
                int rOff = ya * size;
                for (int xa = minXa; xa <= maxXa; xa++)
                {
                    int idxCabeza = rOff + xa;
                    byte s = estado[idxCabeza];
                    if (s == 0) continue;

                    double mulOp = 1.0;
                    // Filled pixels darker than 90 % of the reference are darkened to keep the
                    // template's shading, e.g. reference 200 and base luma 90 give 0.4 + 0.5 × 0.6
                    // = 0.7; the factor never drops below 0.45. Bridged line pixels keep the full
                    // colour.
                    if (baseDisponible && s != 2)
                    {
                        int offB = idxCabeza * 4;
                        double tL = (baseBytes[offB + 2] * 77 + baseBytes[offB + 1] * 150 + baseBytes[offB + 0] * 29) >> 8;
                        
                        if (tL < 0.9 * refLum)
                        {
                            double pLea = tL / (0.9 * refLum);
                            mulOp = Math.Clamp(0.4 + pLea * 0.6, 0.45, 1.0);
                        }
                    }

                    byte outR = (byte)Math.Clamp(Math.Round(color.R * mulOp), 0, 255);
                    byte outG = (byte)Math.Clamp(Math.Round(color.G * mulOp), 0, 255);
                    byte outB = (byte)Math.Clamp(Math.Round(color.B * mulOp), 0, 255);

                    int offP = idxCabeza * 4;
                    // At full opacity or on empty paint the pixel is overwritten with the fill
                    // alpha; otherwise the fill is blended over the existing paint by
                    // straight-alpha source-over.
                    if (opNormalizada >= 0.995 || pinturaBytes[offP + 3] == 0)
                    {
                        pinturaBytes[offP + 0] = outB;
                        pinturaBytes[offP + 1] = outG;
                        pinturaBytes[offP + 2] = outR;
                        pinturaBytes[offP + 3] = targetInitAlpha;
                    }
                    else
                    {
                        double oA = pinturaBytes[offP + 3] / 255.0;
                        double fA = opNormalizada + oA * (1.0 - opNormalizada);
                        pinturaBytes[offP + 0] = (byte)Math.Clamp((outB * opNormalizada + pinturaBytes[offP + 0] * oA * (1.0 - opNormalizada)) / fA, 0, 255);
                        pinturaBytes[offP + 1] = (byte)Math.Clamp((outG * opNormalizada + pinturaBytes[offP + 1] * oA * (1.0 - opNormalizada)) / fA, 0, 255);
                        pinturaBytes[offP + 2] = (byte)Math.Clamp((outR * opNormalizada + pinturaBytes[offP + 2] * oA * (1.0 - opNormalizada)) / fA, 0, 255);
                        pinturaBytes[offP + 3] = (byte)Math.Clamp(fA * 255, 0, 255);
                    }
                }
            }
            // Reaching here means at least the start pixel was painted.
            return true;
        }
    }
}
