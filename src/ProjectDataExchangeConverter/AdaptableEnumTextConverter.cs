/*
 * Translates between internal identifiers (enum value names or master-data ids) and the texts
 * users see or type, keeping one map for each direction. A converter is built by one of the static
 * From methods. FromEnum reads localized resource texts for an enum. FromFunctionTypes,
 * FromManufacturers and FromDatapointTypes read an XML master-data element such as the one
 * MasterData finds on disk. Every factory applies the matching section of Naming.txt last, so
 * those entries overwrite earlier ones. Callers then use InternalToExternal, the plain, fuzzy or
 * strict external-to-internal lookups, and the enum wrappers, which need a converter from
 * FromEnum.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ProjectDataExchangeConverter.Properties;
using System;

namespace ProjectDataExchangeConverter
{
    /// <summary>
    /// Instances come only from the static From methods, since both constructors are private; after
    /// construction the public members only read the two maps.
    /// </summary>
    public class AdaptableEnumTextConverter
    {
        readonly Type _enumType;
        /// <summary>
        /// Maps an internal name or id to its display text; keys compare case-sensitively, so
        /// lookups must use the exact internal spelling.
        /// </summary>
        readonly Dictionary<string, string> _internalToExternal = new Dictionary<string, string>();
        /// <summary>
        /// Maps every accepted input text back to its internal name; keys compare ignoring case
        /// under the current culture, so 'custom' and 'Custom' are one key and adding both with Add
        /// throws.
        /// </summary>
        readonly Dictionary<string, string> _externalToInternal = new Dictionary<string, string>(System.StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Leaves _enumType null; the master-data factories use this, since their converters have
        /// no enum behind them.
        /// </summary>
        AdaptableEnumTextConverter()
        {
        }

        /// <summary>
        /// Each enum value name is accepted as input for itself, and a resource string
        /// EnumText_&lt;Type&gt;_&lt;Name&gt; holding semicolon-separated texts adds more. The
        /// first text becomes the display text, and all of them become accepted inputs unless the
        /// key already exists. Example: texts "A;B" for value X give display text A for X, and
        /// inputs X, A and B all map to X.
        /// </summary>
        AdaptableEnumTextConverter(Type enumType)
        {
            _enumType = enumType;

            foreach (string name in System.Enum.GetNames(enumType))
            {
                // The name goes in before its resource texts, so a text equal to the name is
                // skipped by the ContainsKey test below rather than replacing it.
                _externalToInternal.Add(name, name);

                // Optimization: We rely on similarity between the name of the row/key and the culture-
                // independent name of the enumeration value. Access to the ResourceManager is very fast
                // and memory efficient, while the dig through System.Enum API and its MemberInfo[] array
                // is time-consuming and real memory fat.
                string texts = Resources.ResourceManager.GetString(string.Format("EnumText_{0}_{1}", enumType.Name, name));
                if (texts != null)
                {
                    // RemoveEmptyEntries drops empty pieces, so a string of only semicolons yields
                    // no texts, and the value keeps its own name as display text through
                    // InternalToExternal's pass-through.
                    string[] array = texts.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (array.Length > 0)
                    {
                        _internalToExternal.Add(name, array[0]);
                    }
                    foreach (string text in array)
                    {
                        // The first value to claim a text keeps it; a later value with the same
                        // text (ignoring case) does not get it.
                        if (!_externalToInternal.ContainsKey(text))
                        {
                            _externalToInternal.Add(text, name);
                        }
                    }
                }
            }

            // Runs last so Naming.txt entries overwrite the resource texts.
            AddNamesFromNamingFile(enumType.Name);
        }

        public static AdaptableEnumTextConverter FromEnum(Type enumType)
        {
            return new AdaptableEnumTextConverter(enumType);
        }

        /// <summary>
        /// Scans the folders named project-* under the common application data KNX\XML folder,
        /// highest name first, and returns the MasterData element of the first knx_master.xml that
        /// loads; each access reads the disk again.
        /// </summary>
        public static XElement MasterData
        {
            get
            {
                // Find the most recent KNX_MASTER data in ProgramData
                string xmlFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "KNX", "XML");
                if (Directory.Exists(xmlFolder))
                {
                    List<string> subfolders = Directory.GetDirectories(xmlFolder, "project-*").ToList();
                    // Sorting ordinal-ignoring-case and then reversing gives descending name
                    // order, which is textual, not numeric: "project-3" comes before "project-20"
                    // because '3' sorts after '2'.
                    subfolders.Sort(StringComparer.OrdinalIgnoreCase);
                    subfolders.Reverse();
                    foreach (string subfolder in subfolders)
                    {
                        string masterDataFile = Path.Combine(subfolder, "knx_master.xml");
                        if (System.IO.File.Exists(masterDataFile))
                        {
                            // Found. Extract the MasterData element
                            try
                            {
                                // A file that fails to load or parse is skipped and the next
                                // folder is tried; a file that loads but has no MasterData child
                                // in the root's namespace returns null at once.
                                XDocument knxMaster = XDocument.Load(masterDataFile);
                                XNamespace ns = knxMaster.Root.Name.Namespace;
                                return knxMaster.Root.Element(ns + "MasterData");
                            }
                            catch (System.Exception)
                            {
                            }
                        }
                    }
                }

                // Null when the folder, a matching file or a loadable one is missing; every
                // factory accepts null and then relies only on Naming.txt.
                return null;
            }
        }

        /// <summary>
        /// Reads Naming.txt next to the assembly. A line starting with '[' opens a section, and
        /// only lines under a header starting with "[section]" are used. Lines with '#' in the
        /// first column, lines before any header and lines without '=' are ignored. Key and value
        /// split at the first '=' and are trimmed.
        /// </summary>
        void AddNamesFromNamingFile(string section)
        {
            string namingFile = Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), "Naming.txt");
            if (!File.Exists(namingFile))
            {
                return;
            }

            using (System.IO.StreamReader sr = new System.IO.StreamReader(new System.IO.FileStream(namingFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)))
            {
                bool running = false;
                for (string line; (line = sr.ReadLine()) != null;)
                {
                    if (!line.StartsWith("#"))
                    {
                        // A header is matched with StartsWith, so "[Name] trailing text" still
                        // opens section Name; every new header resets running.
                        if (line.StartsWith("["))
                            running = line.StartsWith("[" + section + "]");
                        else if (running)
                        {
                            int pos = line.IndexOf('=');
                            if (pos >= 0)
                            {
                                string key = line.Substring(0, pos).Trim();
                                string val = line.Substring(pos + 1).Trim();
                                // An empty value is skipped, so "Key =" cannot blank out a text.
                                // Example: "Key = Some Text" makes Some Text the display text of
                                // Key and maps Some Text back to Key, overwriting any earlier
                                // entries under those keys.
                                if (val != "")
                                {
                                    _internalToExternal[key] = val;
                                    _externalToInternal[val] = key;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds two converters from the master data. The returned one maps function-type ids to
        /// texts. roleNameConverter maps datapoint role names to and from their capital-letter
        /// abbreviations and also accepts function-point texts as input for role names. Deprecated
        /// function types are skipped, and translations come from the current UI culture's
        /// translation unit.
        /// </summary>
        public static AdaptableEnumTextConverter FromFunctionTypes(XElement masterData, out AdaptableEnumTextConverter roleNameConverter)
        {
            AdaptableEnumTextConverter converter = new AdaptableEnumTextConverter();
            roleNameConverter = new AdaptableEnumTextConverter();

            if (masterData != null)
            {
                XNamespace ns = masterData.Name.Namespace;

                // If the appropriate KNX_MASTER file available, adding function type names in the current locale...
                XElement mdtu = GetMasterDataTranslationUnitElement(masterData);

                // Get all datapoint roles
                Dictionary<string, string> roleNamesById = new Dictionary<string, string>();
                XElement dataPointRoles = masterData.Element(ns + "DatapointRoles");
                if (dataPointRoles != null)
                {
                    foreach (XElement dataPointRole in dataPointRoles.Elements(ns + "DatapointRole"))
                    {
                        string id = (string)dataPointRole.Attribute("Id");
                        string role = (string)dataPointRole.Attribute("Name");
                        // Role ids and abbreviations are added with Add, so a repeated id, or two
                        // roles with the same capitals, throws. Example: a role named SwitchOnOff
                        // gets the abbreviation SOO.
                        roleNamesById.Add(id, role);
                        string roleAbbreviation = new string(role.Where(c => char.IsUpper(c)).ToArray());
                        roleNameConverter._externalToInternal.Add(roleAbbreviation, role);
                        roleNameConverter._internalToExternal.Add(role, roleAbbreviation);
                    }
                }

                // Get all function types
                XElement functionTypes = masterData.Element(ns + "FunctionTypes");
                if (functionTypes != null)
                {
                    // Only a Status attribute of exactly "deprecated" excludes a type; a type
                    // without Status is kept.
                    foreach (XElement functionType in functionTypes.Elements(ns + "FunctionType").Where(a => (string)a.Attribute("Status") != "deprecated"))
                    {
                        string id = (string)functionType.Attribute("Id");
                        string text = (string)functionType.Attribute("Text");
                        string translation = GetMasterDataTranslation(mdtu, id, "Text");

                        // Add throws if two function types share a Text or translation. It also
                        // throws if a real type's text is one of the fallback names inserted below
                        // for an earlier type. A translation that differs only in case is the same
                        // key to this map.
                        converter._externalToInternal.Add(text, id);
                        if (translation != null && !string.Equals(translation, text, StringComparison.CurrentCultureIgnoreCase))
                            converter._externalToInternal.Add(translation, id);

                        // Add fallback names...
                        if (!converter._externalToInternal.ContainsKey("Custom"))
                            converter._externalToInternal.Add("Custom", "FT-0");
                        // Together with Custom above, these fallback names are inserted while the
                        // first kept function type is processed and are skipped after that, so
                        // they exist only if at least one type is kept. They map input only, so
                        // InternalToExternal gives a text for their ids only when the master data
                        // defines those ids.
                        if (!converter._externalToInternal.ContainsKey("SwitchableLight"))
                            converter._externalToInternal.Add("SwitchableLight", "FT-1");
                        if (!converter._externalToInternal.ContainsKey("DimmableLight"))
                            converter._externalToInternal.Add("DimmableLight", "FT-6");
                        if (!converter._externalToInternal.ContainsKey("SunProtection"))
                            converter._externalToInternal.Add("SunProtection", "FT-7");
                        if (!converter._externalToInternal.ContainsKey("HeatingSwitchingVariable"))
                            converter._externalToInternal.Add("HeatingSwitchingVariable", "FT-8");
                        if (!converter._externalToInternal.ContainsKey("HeatingContinuousVariable"))
                            converter._externalToInternal.Add("HeatingContinuousVariable", "FT-9");

                        // The display text prefers the current-culture translation over the
                        // master-data Text.
                        converter._internalToExternal.Add(id, translation ?? text);

                        // Datapoint roles...
                        foreach (XElement functionPoint in functionType.Elements(ns + "FunctionPoint"))
                        {
                            string role = (string)functionPoint.Attribute("Role");
                            // Indexing throws KeyNotFoundException if a function point names a
                            // role that DatapointRoles did not declare.
                            string roleName = roleNamesById[role];
                            string functionPointText = (string)functionPoint.Attribute("Text");
                            // Function-point translations are keyed by the function-type id, an
                            // underscore and the role id. A role can appear under several function
                            // types, and the first text that claims a key keeps it.
                            string functionPointTranslation = GetMasterDataTranslation(mdtu, id + '_' + role, "Text");
                            if (!roleNameConverter._externalToInternal.ContainsKey(functionPointText))
                                roleNameConverter._externalToInternal.Add(functionPointText, roleName);
                            if (functionPointTranslation != null && !roleNameConverter._externalToInternal.ContainsKey(functionPointTranslation))
                                roleNameConverter._externalToInternal.Add(functionPointTranslation, roleName);
                        }
                    }
                }
            }

            // And then, the static values are added, so they are preferred in case of ambiguous _externalToInternal keys...
            converter.AddNamesFromNamingFile("FunctionType");
            // Role overrides come from the DatapointRole section, which is separate from the
            // FunctionType section used above.
            roleNameConverter.AddNamesFromNamingFile("DatapointRole");

            return converter;
        }


        /// <summary>
        /// Maps manufacturer names to their KnxManufacturerId values and back, with the first
        /// occurrence winning in each direction, then applies the Manufacturer section of
        /// Naming.txt.
        /// </summary>
        public static AdaptableEnumTextConverter FromManufacturers(XElement masterData)
        {
            AdaptableEnumTextConverter converter = new AdaptableEnumTextConverter();

            if (masterData != null)
            {
                XNamespace ns = masterData.Name.Namespace;

                XElement manufacturers = masterData.Element(ns + "Manufacturers");
                if (manufacturers != null)
                {
                    foreach (XElement manufacturer in manufacturers.Elements(ns + "Manufacturer"))
                    {
                        string text = (string)manufacturer.Attribute("KnxManufacturerId");
                        string name = (string)manufacturer.Attribute("Name");

                        // Names compare ignoring case, so two manufacturers whose names differ
                        // only in case both map to the first one's id.
                        if (!converter._externalToInternal.ContainsKey(name))
                            converter._externalToInternal.Add(name, text);
                        if (!converter._internalToExternal.ContainsKey(text))
                            converter._internalToExternal.Add(text, name);
                    }
                }
            }

            converter.AddNamesFromNamingFile("Manufacturer");

            return converter;
        }

        /// <summary>
        /// Accepts each datapoint type's and subtype's Name and Text, plus translations in every
        /// listed language, as input for its id. The display text stays the untranslated Name.
        /// </summary>
        public static AdaptableEnumTextConverter FromDatapointTypes(XElement masterData)
        {
            AdaptableEnumTextConverter converter = new AdaptableEnumTextConverter();

            if (masterData != null)
            {
                XNamespace ns = masterData.Name.Namespace;

                XElement datapointTypes = masterData.Element(ns + "DatapointTypes");
                if (datapointTypes != null)
                {
                    foreach (XElement datapointType in datapointTypes.Elements(ns + "DatapointType"))
                    {
                        string id = (string)datapointType.Attribute("Id");
                        string name = (string)datapointType.Attribute("Name");
                        string text = (string)datapointType.Attribute("Text");
                        if (!converter._externalToInternal.ContainsKey(name))
                            converter._externalToInternal.Add(name, id);
                        if (text != null && !converter._externalToInternal.ContainsKey(text))
                            converter._externalToInternal.Add(text, id);
                        // Type ids and subtype ids share one map, and the first entry for an id
                        // stays.
                        if (!converter._internalToExternal.ContainsKey(id))
                            converter._internalToExternal.Add(id, name);
                        XElement datapointSubtypes = datapointType.Element(ns + "DatapointSubtypes");
                        if (datapointSubtypes != null)
                        {
                            foreach (XElement datapointSubtype in datapointSubtypes.Elements(ns + "DatapointSubtype"))
                            {
                                string subtypeId = (string)datapointSubtype.Attribute("Id");
                                string subtypeName = (string)datapointSubtype.Attribute("Name");
                                string subtypeText = (string)datapointSubtype.Attribute("Text");
                                if (!converter._externalToInternal.ContainsKey(subtypeName))
                                    converter._externalToInternal.Add(subtypeName, subtypeId);
                                if (subtypeText != null && !converter._externalToInternal.ContainsKey(subtypeText))
                                    converter._externalToInternal.Add(subtypeText, subtypeId);
                                if (!converter._internalToExternal.ContainsKey(subtypeId))
                                    converter._internalToExternal.Add(subtypeId, subtypeName);
                            }
                        }
                    }
                }

                // If the appropriate KNX_MASTER file available, adding translated datapointType names in the current locale...
                XElement languages = masterData.Element(ns + "Languages");
                // Unlike FromFunctionTypes, this reads every language and not just the current UI
                // culture, so input in any listed language converts; translations only add inputs
                // and never change the display Name.
                if (languages != null)
                {
                    foreach (XElement language in languages.Elements(ns + "Language"))
                    {
                        foreach (XElement translationUnit in language.Elements(ns + "TranslationUnit"))
                        {
                            foreach (XElement translationUnitElement in translationUnit.Elements(ns + "TranslationElement"))
                            {
                                string id = (string)translationUnitElement.Attribute("RefId");
                                // Testing the id against known types and subtypes limits this to
                                // their translation elements and ignores the rest of each
                                // translation unit.
                                if (converter._internalToExternal.ContainsKey(id))
                                {
                                    // Great! Also have a translation of this datapointType...
                                    foreach (XElement translation in translationUnitElement.Elements(ns + "Translation"))
                                    {
                                        if ((string)translation.Attribute("AttributeName") == "Text")
                                        {
                                            string text = (string)translation.Attribute("Text");
                                            // Empty translations, and texts already claimed by a
                                            // name, a Text or an earlier language, are skipped.
                                            if (!string.IsNullOrEmpty(text) && !converter._externalToInternal.ContainsKey(text))
                                            {
                                                converter._externalToInternal.Add(text, id);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Let own overrides have final say...
            converter.AddNamesFromNamingFile("DatapointTypes");

            return converter;
        }

        /// <summary>
        /// Finds the TranslationUnit with RefId MD-1 in the Language whose Identifier equals
        /// CurrentUICulture.Name by exact, case-sensitive comparison, so culture de-DE does not
        /// match a language listed as de. Returns null when there is no such language or unit, and
        /// every translation lookup then returns null.
        /// </summary>
        static XElement GetMasterDataTranslationUnitElement(XElement masterData)
        {
            XNamespace ns = masterData.Name.Namespace;
            XElement mdtu = null;
            XElement languages = masterData.Element(ns + "Languages");
            if (languages != null)
            {
                XElement language = languages.Elements(ns + "Language").FirstOrDefault(a => ((string)a.Attribute("Identifier")).Equals(System.Globalization.CultureInfo.CurrentUICulture.Name));
                if (language != null)
                {
                    mdtu = language.Elements(ns + "TranslationUnit").FirstOrDefault(a => (string)a.Attribute("RefId") == "MD-1");
                }
            }

            return mdtu;
        }

        /// <summary>
        /// Returns the Text attribute of the first Translation with the given AttributeName inside
        /// the first TranslationElement whose RefId equals id; returns null for a null unit or any
        /// missing step.
        /// </summary>
        static string GetMasterDataTranslation(XElement translationUnit, string id, string attributeName)
        {
            if (translationUnit != null)
            {
                XNamespace ns = translationUnit.Name.Namespace;
                XElement element = translationUnit.Elements(ns + "TranslationElement").FirstOrDefault(a => (string)a.Attribute("RefId") == id);
                if (element != null)
                {
                    XElement translation = element.Elements(ns + "Translation").FirstOrDefault(a => (string)a.Attribute("AttributeName") == attributeName);
                    if (translation != null)
                    {
                        return (string)translation.Attribute("Text");
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Case-sensitive lookup; an unknown internal string comes back unchanged, so non-null
        /// input always yields a non-null result.
        /// </summary>
        public string InternalToExternal(string internalString)
        {
            if (internalString == null)
                return null;

            string externalString;
            if (!_internalToExternal.TryGetValue(internalString, out externalString))
                return internalString;

            return externalString;
        }

        /// <summary>
        /// Matches ignoring case under the current culture; unknown text is passed through
        /// unchanged.
        /// </summary>
        public string ExternalToInternal(string externalString)
        {
            if (externalString == null)
                return null;

            string internalString;
            if (!_externalToInternal.TryGetValue(externalString, out internalString))
                return externalString;

            return internalString;
        }

        /// <summary>
        /// Tries an exact, case-insensitive match first, then picks the key with the smallest edit
        /// distance, accepted only when that distance is below the input's length. A tie keeps the
        /// earlier key in the map's enumeration order. With no acceptable key, the input is
        /// returned unchanged.
        /// </summary>
        public string FuzzyExternalToInternal(string externalString)
        {
            if (externalString == null)
                return null;

            string internalString;
            if (_externalToInternal.TryGetValue(externalString, out internalString))
                return internalString;

            // No match at all. Try fuzzy matching then.
            int bestScore = int.MaxValue;
            internalString = null;
            foreach (KeyValuePair<string, string> entry in _externalToInternal)
            {
                // The distance compares characters exactly, so case differences count here even
                // though the exact lookup ignored them. Example: "Custon" against key "Custom"
                // scores 1, which is under 6 and accepted; "ab" against "xy" scores 2, which is
                // not under 2 and is rejected.
                int score = LevenshteinDistance(externalString, entry.Key);
                if (score < externalString.Length && score < bestScore)
                {
                    bestScore = score;
                    internalString = entry.Value;
                }
            }

            // Use best match...
            return internalString ?? externalString;
        }

        /// <summary>
        /// Computes the edit distance, counting single-character insertions, deletions and
        /// substitutions, with a full (n+1)×(m+1) table; for example, "kitten" and "sitting" give
        /// 3.
        /// </summary>
        public static int LevenshteinDistance(string source1, string source2)
        {
            int source1Length = source1.Length;
            int source2Length = source2.Length;

            var matrix = new int[source1Length + 1, source2Length + 1];

            // First calculation, if one string is empty, the number of insert or delete is need
            if (source1Length == 0)
                return source2Length;

            if (source2Length == 0)
                return source1Length;

            // Initialization of matrix with row size source1Length and columns size source2Length
            for (int i = 0; i <= source1Length; matrix[i, 0] = i++) { }
            // Both initialization loops assign the index before incrementing it, filling column 0
            // with 0..n and row 0 with 0..m, the cost of deleting or inserting every character up
            // to that point.
            for (int j = 0; j <= source2Length; matrix[0, j] = j++) { }

            // Calculate rows and columns distances
            for (int i = 1; i <= source1Length; i++)
            {
                for (int j = 1; j <= source2Length; j++)
                {
                    var cost = (source2[j - 1] == source1[i - 1]) ? 0 : 1;

                    // Each cell takes the cheapest of three steps: deleting from source1 (the cell
                    // above plus 1), inserting (the cell to the left plus 1), or matching or
                    // substituting (the diagonal plus a cost of 0 or 1).
                    matrix[i, j] = System.Math.Min(
                        System.Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1),
                        matrix[i - 1, j - 1] + cost);
                }
            }
            // return result
            return matrix[source1Length, source2Length];
        }

        /// <summary>
        /// Unlike ExternalToInternal, unknown text throws KeyNotFoundException instead of being
        /// passed through.
        /// </summary>
        public string StrictExternalToInternal(string externalString)
        {
            if (externalString == null)
                return null;

            return _externalToInternal[externalString];
        }

        /// <summary>
        /// Needs a converter from FromEnum. Enum.GetName returns null for a value with no named
        /// constant, and that null is then returned.
        /// </summary>
        public string EnumValueToExternal(object value)
        {
            if (value == null)
                return null;

            return InternalToExternal(System.Enum.GetName(_enumType, value));
        }

        /// <summary>
        /// Accepts any registered text, including the enum name itself from the constructor;
        /// unknown text throws in the strict lookup before Enum.Parse runs.
        /// </summary>
        public object ExternalToEnumValue(string externalString)
        {
            if (externalString == null)
                return null;

            return System.Enum.Parse(_enumType, StrictExternalToInternal(externalString));
        }
    }
}
