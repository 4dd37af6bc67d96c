using System;

namespace ProjectDataExchangeConverter.Model
{
    /// <summary>
    /// Reads the parts of KNX reference ids, whose segments are joined by '_', e.g.
    /// "M-0083_A-0098-12-0F3A_MD-1_M-1_MI-1_O-3-12_R-3".
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Gives the module instance id ("MD-1_M-1_MI-1") of a parameter reference id, or null when
        /// the parameter is not inside a module instance.
        /// </summary>
        public static string GetModuleInstanceIdFromParameterRefId(string refId) => GetModuleInstanceId(refId);

        /// <summary>
        /// Gives the module instance id ("MD-1_M-1_MI-1") of a com object reference id, or null when
        /// the com object is not inside a module instance.
        /// </summary>
        public static string GetModuleInstanceIdFromComObjectRefId(string refId) => GetModuleInstanceId(refId);

        /// <summary>
        /// Gives the part of a com object reference id from its "O-" segment on, e.g. "O-12_R-3"
        /// of "M-0083_A-0098-12-0F3A_O-12_R-3"; an id without that segment is returned unchanged.
        /// </summary>
        public static string GetComObjectRefIdUniquePart(string refId)
        {
            if (string.IsNullOrEmpty(refId))
            {
                return refId;
            }

            string[] parts = refId.Split('_');
            int start = Array.FindLastIndex(parts, p => p.StartsWith("O-", StringComparison.Ordinal));
            return start < 0 ? refId : string.Join("_", parts, start, parts.Length - start);
        }

        /// <summary>
        /// The module instance id runs from the "MD-" segment (or the start) to the last "MI-"
        /// segment.
        /// </summary>
        private static string GetModuleInstanceId(string refId)
        {
            if (string.IsNullOrEmpty(refId))
            {
                return null;
            }

            string[] parts = refId.Split('_');
            int end = Array.FindLastIndex(parts, p => p.StartsWith("MI-", StringComparison.Ordinal));
            if (end < 0)
            {
                return null;
            }

            int start = Math.Max(0, Array.FindIndex(parts, 0, end, p => p.StartsWith("MD-", StringComparison.Ordinal)));
            return string.Join("_", parts, start, end - start + 1);
        }
    }
}
