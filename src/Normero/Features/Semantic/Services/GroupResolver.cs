using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Normero.Features.Semantic.Services
{
    /// <summary>
    /// Utilitário de resolução de grupos semânticos.
    /// Suporta múltiplos grupos por objeto (UserString "mirono:group" separado por vírgula).
    /// </summary>
    public static class GroupResolver
    {
        /// <summary>
        /// Value is a comma-separated list; names are trimmed and matched case-insensitively, so "
        /// Wall,wall " yields two entries that both match "WALL".
        /// </summary>
        private const string GroupKey = "mirono:group";

        /// <summary>
        /// Resolve uma lista de nomes de grupo para os GUIDs dos objetos que os contêm.
        /// Itera todos os objetos do documento e coleta os que estão em algum dos grupos pedidos.
        /// </summary>
        public static List<Guid> ResolveToIds(IEnumerable<string> groupNames, RhinoDoc doc = null)
        {
            var result = new List<Guid>();
            if (groupNames == null) return result;

            // Blank names are dropped and the rest trimmed before matching, so ["", " A "] becomes
            // {"A"}; an all-blank input returns an empty list.
            var normalizedNames = new HashSet<string>(
                groupNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
                StringComparer.OrdinalIgnoreCase);

            if (normalizedNames.Count == 0) return result;

            doc = doc ?? RhinoDoc.ActiveDoc;
            if (doc == null) return result;

            var included = new HashSet<Guid>();

            foreach (var obj in EnumerateCandidates(doc))
            {
                if (!TryGetGroupNames(obj, out var objGroupNames)) continue;

                foreach (var name in objGroupNames)
                {
                    if (!normalizedNames.Contains(name)) continue;

                    // The set keeps each Guid at most once in result, which stays in document
                    // enumeration order.
                    if (included.Add(obj.Id))
                        result.Add(obj.Id);
                    // One matching group is enough; the remaining names of this object are not
                    // checked.
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Obtém os nomes de grupo associados a um objeto pelo seu GUID.
        /// Lê o UserString "mirono:group" (suporte a múltiplos grupos separados por vírgula).
        /// </summary>
        public static List<string> GetGroupNamesForObject(Guid objectId, RhinoDoc doc = null)
        {
            doc = doc ?? RhinoDoc.ActiveDoc;
            if (doc == null) return new List<string>();

            var obj = doc.Objects.FindId(objectId);
            if (obj == null) return new List<string>();

            return TryGetGroupNames(obj, out var names) ? names : new List<string>();
        }

        /// <summary>
        /// Verifica se um RhinoObject pertence a algum dos grupos dados.
        /// Lê o UserString "mirono:group" do objeto (suporte a múltiplos grupos separados por vírgula).
        /// </summary>
        public static bool IsInAnyGroup(Rhino.DocObjects.RhinoObject obj, IEnumerable<string> groupNames)
        {
            // Unlike ResolveToIds, this does not filter by geometry type and throws if groupNames
            // is null.
            if (!TryGetGroupNames(obj, out var objGroupNames)) return false;
            var set = new HashSet<string>(objGroupNames, StringComparer.OrdinalIgnoreCase);
            return groupNames.Any(n => !string.IsNullOrWhiteSpace(n) && set.Contains(n.Trim()));
        }

        private static IEnumerable<RhinoObject> EnumerateCandidates(RhinoDoc doc)
        {
            // Hidden and locked objects are included so grouped objects resolve regardless of
            // their visibility or lock state.
            var settings = new Rhino.DocObjects.ObjectEnumeratorSettings
            {
                IncludeGrips = false,
                HiddenObjects = true,
                ActiveObjects = true,
                NormalObjects = true,
                LockedObjects = true
            };

            foreach (var obj in doc.Objects.GetObjectList(settings))
            {
                if (obj?.Attributes == null || obj.Geometry == null) continue;
                // Only solid or surface-like geometry (Brep, Surface, Mesh, Extrusion, SubD) is a
                // candidate; curves, points and annotations are skipped.
                if (!Is3DGeometry(obj.Geometry)) continue;
                yield return obj;
            }
        }

        private static bool TryGetGroupNames(RhinoObject obj, out List<string> names)
        {
            names = new List<string>();
            if (obj?.Attributes == null) return false;

            var raw = obj.Attributes.GetUserString(GroupKey);
            if (string.IsNullOrWhiteSpace(raw)) return false;

            foreach (var part in raw.Split(','))
            {
                var trimmed = part.Trim();
                if (trimmed.Length > 0) names.Add(trimmed);
            }

            // A value of only commas and spaces, e.g. " , ,", yields no names and counts as not
            // grouped.
            return names.Count > 0;
        }

        private static bool Is3DGeometry(GeometryBase g) =>
            g is Brep || g is Surface || g is Mesh || g is Extrusion || g is SubD;
    }
}
