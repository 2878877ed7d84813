/*
 * Renders the active Rhino view as a semantic mask and returns it as a base64 PNG data URI, with
 * an optional legend and per-category object counts. Each visible, unhidden, unlocked curve, Brep
 * or mesh is temporarily painted a flat color for its category before the view is captured. The
 * work runs on Rhino's UI thread and completes a task the caller awaits. ExtractSemanticCategory
 * picks the category from the object's "normero:" user-string keys and the preset service, and
 * GetColorForCategory maps it to a fixed or hash-seeded color. Object color attributes and the
 * viewport display mode are changed and committed to the document before capture, then put back in
 * a finally block.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Services;

namespace Normero.Features.Viewport.Handlers
{
    [SupportedOSPlatform("windows")]
    public class SemanticMaskHandler
    {
        private readonly IBridge _bridge;

        public SemanticMaskHandler(IBridge bridge)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        }

        /// <summary>
        /// Gera máscara semântica colorindo objetos de acordo com suas categorias semânticas
        /// </summary>
        public Task<GetSemanticMaskResponse> HandleGetSemanticMaskAsync(GetSemanticMaskRequest request)
        {
            // Completed from the UI-thread callback, so the returned task finishes only after that
            // callback runs.
            var tcs = new TaskCompletionSource<GetSemanticMaskResponse>();
            
            RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    var doc = RhinoDoc.ActiveDoc;
                    var activeView = doc?.Views?.ActiveView;
                    
                    if (activeView == null || doc == null)
                    {
                        tcs.SetResult(new GetSemanticMaskResponse
                        {
                            Success = false,
                            Error = "No active view found"
                        });
                        return;
                    }
                    
                    // Obtém o tamanho da imagem
                    Size imageSize;
                    // Both dimensions must be positive to override the size, so 1024 by 0 uses the
                    // view's own size.
                    if (request.Width > 0 && request.Height > 0)
                    {
                        imageSize = new Size(request.Width, request.Height);
                    }
                    else
                    {
                        imageSize = activeView.Size;
                    }
                    
                    // Mapeia cores para cada categoria semântica
                    var colorMap = new Dictionary<Guid, Color>();
                    // legend maps each category to its hex color, and objectCounts maps it to how
                    // many objects received that color; both get the same keys because they are
                    // filled together.
                    var legend = new Dictionary<string, string>();
                    var objectCounts = new Dictionary<string, int>();
                    
                    // Obtém todos os objetos do documento que têm camadas semânticas
                    if (doc.Objects == null)
                    {
                        tcs.SetResult(new GetSemanticMaskResponse
                        {
                            Success = false,
                            Error = "Document has no object table"
                        });
                        return;
                    }

                    // Only objects that are visible, not hidden and not locked take part; all
                    // others keep their own display.
                    var allObjects = doc.Objects.GetObjectList(ObjectType.AnyObject)
                        .Where(obj => obj.Visible && !obj.IsHidden && !obj.IsLocked);
                    
                    // Other object types, such as points or annotations, are left untouched and
                    // are not counted.
                    foreach (var obj in allObjects.Where(obj => 
                        obj.ObjectType == ObjectType.Curve || 
                        obj.ObjectType == ObjectType.Brep ||
                        obj.ObjectType == ObjectType.Mesh))
                    {
                        // Verifica se o objeto tem atributos semânticos
                        var semanticCategory = ExtractSemanticCategory(obj, request.MaskType);
                        // Every object in this loop gets a color entry, including those in the
                        // "default" category, so all qualifying objects are repainted.
                        var color = GetColorForCategory(semanticCategory);
                        
                        // Keyed by object id so that each object can be looked up again and
                        // recolored inside the try block.
                        colorMap[obj.Id] = color;
                        
                        var colorHex = ColorToHex(color);
                        // The first object seen for a category fixes its legend color, and later
                        // objects only increase the count.
                        if (!legend.ContainsKey(semanticCategory))
                        {
                            legend[semanticCategory] = colorHex;
                            objectCounts[semanticCategory] = 0;
                        }
                        objectCounts[semanticCategory]++;
                    }
                    
                    // Salva display mode original
                    var viewport = activeView.ActiveViewport;
                    // Saved for the finally block, which restores it after the switch to Shaded.
                    var originalDisplayMode = viewport.DisplayMode;
                    
                    // Cria dicionário para armazenar atributos originais
                    var originalAttributes = new Dictionary<Guid, ObjectColorSource>();
                    // Both the color source and the object color are saved per id, because
                    // restoring needs both to bring back layer-driven or custom colors.
                    var originalColors = new Dictionary<Guid, Color>();
                    
                    try
                    {
                        // Aplica cores semânticas temporariamente
                        var shadedMode = DisplayModeDescription.FindByName("Shaded");
                        // If no mode named Shaded exists, the viewport keeps its current mode
                        // while the colors are applied.
                        if (shadedMode != null)
                        {
                            viewport.DisplayMode = shadedMode;
                        }
                        
                        // Aplica cores aos objetos
                        foreach (var kvp in colorMap)
                        {
                            // The id is looked up again; an object that can't be found is skipped
                            // and, having no saved entry, is not touched on restore.
                            var riObj = doc.Objects.FindId(kvp.Key);
                            if (riObj != null)
                            {
                                // Salva atributos originais
                                originalAttributes[kvp.Key] = riObj.Attributes.ColorSource;
                                originalColors[kvp.Key] = riObj.Attributes.ObjectColor;
                                
                                // Aplica cor semântica
                                riObj.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
                                riObj.Attributes.ObjectColor = kvp.Value;
                                // CommitChanges writes the temporary color into the document so
                                // the redraw and capture show it.
                                riObj.CommitChanges();
                            }
                        }
                        
                        // Força redesenho
                        doc.Views.Redraw();
                        
                        // Captura o bitmap
                        using (var bitmap = activeView.CaptureToBitmap(imageSize))
                        {
                            if (bitmap == null)
                            {
                                tcs.SetResult(new GetSemanticMaskResponse
                                {
                                    Success = false,
                                    Error = "Failed to capture semantic mask"
                                });
                                // Returning here still runs the finally block, so colors and
                                // display mode are restored even when no bitmap is produced.
                                return;
                            }
                            
                            // Converte bitmap para Base64
                            using (var ms = new System.IO.MemoryStream())
                            {
                                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                var imageBytes = ms.ToArray();
                                var base64 = Convert.ToBase64String(imageBytes);

                                // When IncludeLegend is false, Legend and ObjectCounts are null
                                // rather than empty.
                                tcs.SetResult(new GetSemanticMaskResponse
                                {
                                    Success = true,
                                    ImageBase64 = $"data:image/png;base64,{base64}",
                                    Legend = request.IncludeLegend ? legend : null,
                                    ObjectCounts = request.IncludeLegend ? objectCounts : null
                                });
                            }
                        }
                    }
                    finally
                    {
                        // Restaura atributos originais
                        foreach (var kvp in originalAttributes)
                        {
                            // Restores only objects whose attributes were saved above, reading
                            // both saved dictionaries under the same id.
                            var riObj = doc.Objects.FindId(kvp.Key);
                            if (riObj != null)
                            {
                                riObj.Attributes.ColorSource = kvp.Value;
                                riObj.Attributes.ObjectColor = originalColors[kvp.Key];
                                riObj.CommitChanges();
                            }
                        }
                        
                        // Restaura display mode
                        if (originalDisplayMode != null)
                        {
                            viewport.DisplayMode = originalDisplayMode;
                        }
                        // Força redesenho
                        doc.Views.Redraw();
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and turned into a failed response carrying its
                    // message.
                    PanelLogger.LogError($"SemanticMaskHandler: Error generating semantic mask: {ex.Message}");
                    tcs.SetResult(new GetSemanticMaskResponse
                    {
                        Success = false,
                        Error = ex.Message
                    });
                }
            });
            
            return tcs.Task;
        }
        
        /// <summary>
        /// Returns the lowercased category for the first "normero:" user-string key that yields
        /// both a category and preset data; objects without user strings, or without such a key,
        /// get "default".
        /// </summary>
        private string ExtractSemanticCategory(RhinoObject obj, string maskType)
        {
            // Extrai categoria semântica dos atributos do objeto
            var userStrings = obj.Attributes.GetUserStrings();
            
            if (userStrings == null)
            {
                return "default";
            }
            
            // Procura por atributos semânticos
            foreach (string key in userStrings.AllKeys)
            {
                if (key != null && key.StartsWith("normero:"))
                {
                    // If a key's category can't be extracted, or its preset data is missing, that
                    // key is skipped and the loop tries the next one.
                    var category = MironoSemanticsSchema.ExtractCategoryFromBlobKey(key);
                    if (category != null)
                    {
                        var presetData = SemanticKeyManagementService.Instance.GetPresetData(obj.Id, category, null);
                        if (presetData != null)
                        {
                            // maskType determina qual valor usar
                            switch (maskType)
                            {
                                case "category":
                                    return category.ToLower();
                                    
                                case "material":
                                    // For "material", the preset id names the category, falling
                                    // back to the category when the preset has no id; "category"
                                    // and any other mask type, including "custom", use the
                                    // category.
                                    return presetData.PresetId?.ToLower() ?? category.ToLower();
                                    
                                default:
                                    return category.ToLower();
                            }
                        }
                    }
                }
            }
            
            return "default";
        }
        
        /// <summary>
        /// Looks up the fixed palette first. A category outside it, such as "stair", gets a color
        /// from a Random seeded with the string's hash, so within one process the same category
        /// always gets the same color.
        /// </summary>
        private Color GetColorForCategory(string category)
        {
            if (CategoryColors.TryGetValue(category.ToLower(), out var color))
            {
                return color;
            }
            
            // Gera cor aleatória baseada no hash da string
            var random = new Random(category.GetHashCode());
            // Random.Next(50, 255) returns 50 to 254, so each channel is at least 50 and a
            // generated color is never near-black.
            return Color.FromArgb(
                random.Next(50, 255),
                random.Next(50, 255),
                random.Next(50, 255)
            );
        }
        
        /// <summary>
        /// Drops alpha and writes each RGB channel as two uppercase hex digits, so the wall color
        /// (255, 70, 70) becomes "#FF4646".
        /// </summary>
        private string ColorToHex(Color color)
        {
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        // Mapeamento de categorias para cores padronizadas
        private static readonly Dictionary<string, Color> CategoryColors = new()
        {
            ["wall"] = Color.FromArgb(255, 70, 70),        // Vermelho
            ["floor"] = Color.FromArgb(70, 255, 70),      // Verde
            ["ceiling"] = Color.FromArgb(70, 70, 255),    // Azul
            ["roof"] = Color.FromArgb(255, 255, 70),       // Amarelo
            ["window"] = Color.FromArgb(70, 255, 255),    // Ciano
            ["door"] = Color.FromArgb(255, 70, 255),      // Magenta
            ["column"] = Color.FromArgb(255, 165, 0),     // Laranja
            ["beam"] = Color.FromArgb(128, 0, 128),       // Roxo
            ["slab"] = Color.FromArgb(0, 128, 128),       // Teal
            ["foundation"] = Color.FromArgb(139, 69, 19), // Marrom
            ["furniture"] = Color.FromArgb(255, 192, 203), // Rosa
            ["vegetation"] = Color.FromArgb(34, 139, 34),   // Verde escuro
            ["terrain"] = Color.FromArgb(210, 180, 140),    // Tan
            ["default"] = Color.FromArgb(128, 128, 128)     // Cinza
        };

        #region Request/Response Types

        public class GetSemanticMaskRequest
        {
            public int Width { get; set; } = 0;        // 0 = tamanho padrão do viewport
            public int Height { get; set; } = 0;       // 0 = tamanho padrão do viewport
            public string MaskType { get; set; } = "category";  // "category", "material", "custom"
            public bool IncludeLegend { get; set; } = true;
        }

        /// <summary>
        /// Legend and ObjectCounts are null when IncludeLegend is false or the request failed.
        /// </summary>
        public class GetSemanticMaskResponse
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public string? ImageBase64 { get; set; }
            public Dictionary<string, string>? Legend { get; set; }
            public Dictionary<string, int>? ObjectCounts { get; set; }
        }

        #endregion
    }
}
