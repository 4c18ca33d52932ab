/*
 * Wraps the async save, erase, list and load calls of an `ARAnchorManager`, and also converts
 * between strings and `SerializableGuid`. Each wrapper returns a failure value when the manager is
 * null instead of calling through. Otherwise it reduces the call's status to a bool, returned next
 * to any payload. The export and import methods always complete at once with failure. The two
 * persistence capability flags come from the subsystem descriptor, while sharing support is always
 * reported as false.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using Unity.Collections;

namespace WorldLock
{
    /// <summary>Thin veneer over XRAnchorSubsystem.TryXxxAnchorAsync.</summary>
    public static class AF6PersistenceService
    {
        /// <summary>
        /// The null-conditional makes a null manager or a missing subsystem yield false before the
        /// descriptor is read; both save and load support must be reported for true.
        /// </summary>
        public static bool IsPersistenceSupported(ARAnchorManager mgr)
            => mgr?.subsystem != null
               && mgr.subsystem.subsystemDescriptor.supportsSaveAnchor
               && mgr.subsystem.subsystemDescriptor.supportsLoadAnchor;

        /// <summary>
        /// The result ignores `mgr` entirely, including a null one.
        /// </summary>
        public static bool IsSharingSupported(ARAnchorManager mgr) => false;

        // ──────────────── Basic persistence API ────────────────
        public static async Task<(bool ok, SerializableGuid mark)> SaveAsync(
            ARAnchorManager mgr, ARAnchor anchor, CancellationToken ct = default)
        {
            // This returns early, so the subsystem is never asked to save a null anchor.
            if (mgr == null || anchor == null)
                return (false, default);

            var r = await mgr.TrySaveAnchorAsync(anchor, ct);
            // `r.value` is passed through even when the status failed, so callers should read the
            // id only when `ok` is true.
            return (r.status.IsSuccess(), r.value);
        }

        public static async Task<bool> EraseAsync(ARAnchorManager mgr,
                                                  SerializableGuid id,
                                                  CancellationToken ct = default)
        {
            if (mgr == null) return false;
            return (await mgr.TryEraseAnchorAsync(id, ct)).IsSuccess();
        }

        public static async Task<IReadOnlyList<SerializableGuid>> GetSavedIdsAsync(
            ARAnchorManager mgr, CancellationToken ct = default)
        {
            if (mgr == null) 
                return Array.Empty<SerializableGuid>();
                
            var r = await mgr.TryGetSavedAnchorIdsAsync(Allocator.Temp, ct);
            var ids = r.value;
            // A failed call, an array that was never created and an empty array all lead to the
            // same empty result; a created array is disposed on this path and on the copy path
            // below.
            if (!r.status.IsSuccess() || !ids.IsCreated || ids.Length == 0)
            {
                if (ids.IsCreated) ids.Dispose();
                return Array.Empty<SerializableGuid>();
            }

            // The ids are copied into a managed list so that the native array can be released
            // before returning.
            var list = new List<SerializableGuid>(ids.Length);
            foreach (var id in ids) list.Add(id);
            ids.Dispose();
            return list;
        }

        public static async Task<(bool ok, ARAnchor anchor)> LoadAsync(ARAnchorManager mgr,
                                                                        SerializableGuid id,
                                                                        CancellationToken ct = default)
        {
            if (mgr == null) return (false, null);
            var r = await mgr.TryLoadAnchorAsync(id, ct);
            // As with saving, the anchor is returned alongside the status and is meaningful only
            // when `ok` is true.
            return (r.status.IsSuccess(), r.value);
        }

        // ──────────────── Export/Import API ────────────────
        public static Task<(bool ok, byte[] data)> TryExportAsync(ARAnchorManager mgr,
                                                                  ARAnchor anchor,
                                                                  CancellationToken ct = default)
        {
            // AR Foundation doesn't currently provide standalone export/import methods
            return Task.FromResult<(bool ok, byte[] data)>((false, null));
        }

        public static Task<(bool ok, ARAnchor anchor)> TryImportAsync(ARAnchorManager mgr,
                                                                      byte[] data,
                                                                      CancellationToken ct = default)
        {
            // AR Foundation doesn't currently provide standalone export/import methods
            return Task.FromResult<(bool ok, ARAnchor anchor)>((false, null));
        }

        // ──────────────── Utility methods for SerializableGuid <-> string conversion ────────────────
        /// <summary>
        /// Try to parse a SerializableGuid from string with multiple format support
        /// </summary>
        public static bool TryParseSerializableGuid(string s, out SerializableGuid id)
        {
            // The out value is set first, so every false return leaves `id` as default.
            id = default;
            
            if (string.IsNullOrEmpty(s))
                return false;

            // Handle the specific "hex-hex" format used by this project
            // Example: "66aea1763b9449c3-8a4c5cda12579d8f"
            if (s.Contains('-') && s.Length > 16) // Must be long enough to contain two 16-hex values
            {
                // A standard dashed GUID such as 8-4-4-4-12 splits into five parts. It fails the
                // two-part check and falls through to `Guid.TryParse` below.
                var parts = s.Split('-');
                if (parts.Length == 2)
                {
                    // The HexNumber style accepts no "0x" prefix, and a part with more than 16
                    // significant hex digits overflows `ulong`, so parsing fails.
                    if (ulong.TryParse(parts[0], System.Globalization.NumberStyles.HexNumber, null, out var first) &&
                        ulong.TryParse(parts[1], System.Globalization.NumberStyles.HexNumber, null, out var second))
                    {
                        id = new SerializableGuid(first, second);
                        return true;
                    }
                }
            }
            
            // Try parsing as standard GUID format (32 hex chars + dashes)
            if (System.Guid.TryParse(s, out var parsedGuid))
            {
                // `ToByteArray` stores the first three GUID fields little-endian. As a result, on
                // a little-endian machine the same 32 hex digits give different ulongs here than
                // in the hex-hex path.
                var guidBytes = parsedGuid.ToByteArray();
                var firstPart = BitConverter.ToUInt64(guidBytes, 0);
                var secondPart = BitConverter.ToUInt64(guidBytes, 8);
                id = new SerializableGuid(firstPart, secondPart);
                return true;
            }
            
            // The input was neither a two-part hex string nor a GUID that `Guid.TryParse` accepts.
            return false;
        }
        
        /// <summary>
        /// Convert SerializableGuid to string (uses the ToString method which returns hex-hex format)
        /// </summary>
        public static string ToString(SerializableGuid sg) => sg.ToString();
    }
}
