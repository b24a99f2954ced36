/*
 * Serves native hole wizard codes and rules from one JSON document, parsed once when the class is
 * first used, from the embedded resource whose name ends in .NativeHoleContracts.json. Lookups
 * read a named top-level table such as general_types, hole_types, ends, wizard_ends, choices or
 * creators, or the nested advanced section, and cast each value to the JSON type they expect. The
 * code lookups throw PlanSchemaError on an unknown name, while the optional ones for family,
 * units, applicability and standard name return null or false. GetCreator turns a creator row into
 * NativeHoleCreator and NativeHoleParameter objects, and GetParameter searches those by name.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ElveVel.Executor.Core
{
    /// <summary>Native hole wizard tables, read from the embedded NativeHoleContracts.json resource.</summary>
    public static class NativeHoleContracts
    {
        /// <summary>
        /// Filled by the static initializer, so a missing, duplicated or non-object resource fails
        /// as a type initialization exception on first use of the class.
        /// </summary>
        private static readonly JsonValue.Object Document = ReadDocument();

        private static JsonValue.Object ReadDocument()
        {
            var assembly = typeof(NativeHoleContracts).Assembly;
            // Single needs exactly one match; the ordinal suffix test ignores whatever namespace
            // prefix the manifest name carries.
            string name = assembly.GetManifestResourceNames()
                .Single((n => n.EndsWith(".NativeHoleContracts.json", StringComparison.Ordinal)));
            using (var stream = assembly.GetManifestResourceStream(name))
                using (var reader = new StreamReader(stream))
                    return (JsonValue.Object)Json.Parse(reader.ReadToEnd());
        }

        private static JsonValue.Object Table(string key)
        {
            // Callers pass only fixed table names, and the cast assumes each of those tables is a
            // JSON object.
            return (JsonValue.Object)Document.Get(key);
        }

        /// <summary>The contract row of one Advanced Hole element.</summary>
        public static JsonValue.Object AdvancedElementContract(string name)
        {
            var domain = (JsonValue.Object)((JsonValue.Object)Document.Get("advanced")).Get("elements");
            // The null check comes first, so TryGet is never called with a null name.
            if (name == null || !domain.TryGet(name, out JsonValue row))
                throw new PlanSchemaError("unknown native Advanced Hole element: " + name);
            return (JsonValue.Object)row;
        }

        public static int AdvancedCode(string domain, string name)
        {
            var section = (JsonValue.Object)((JsonValue.Object)Document.Get("advanced")).Get("domains");
            // An unknown domain, a null name and an unknown name all raise the same
            // PlanSchemaError.
            if (!section.TryGet(domain, out JsonValue values) || name == null
                || !((JsonValue.Object)values).TryGet(name, out JsonValue code))
                throw new PlanSchemaError("unknown native Advanced Hole " + domain + " name: " + name);
            return (int)((JsonValue.Number)code).AsInt;
        }

        private static int Code(string table, string name)
        {
            // Shared by the *Code lookups: a null or unknown name raises PlanSchemaError naming
            // the table, so callers never see a default code.
            if (name == null || !Table(table).TryGet(name, out JsonValue value))
                throw new PlanSchemaError("unknown native hole " + table + " name: " + name);
            return (int)((JsonValue.Number)value).AsInt;
        }

        public static int GeneralTypeCode(string name) { return Code("general_types", name); }

        public static int HoleTypeCode(string name) { return Code("hole_types", name); }

        /// <summary>
        /// Reverse lookup by a linear scan of hole_types; if two names share a code, the first one
        /// the scan reaches is returned.
        /// </summary>
        public static string HoleTypeName(int code)
        {
            foreach (var item in Table("hole_types").Items)
                if (((JsonValue.Number)item.Value).AsInt == code) return item.Key;
            throw new PlanSchemaError("unknown native hole type code: " + code);
        }

        public static int EndConditionCode(string name) { return Code("ends", name); }

        public static int WizardEndConditionCode(string name)
        {
            // The wizard_ends value is remapped: 3 and 4 both become 10, 2 becomes 11, and any
            // other value passes through. A row holding 4 yields 10, and one holding 5 yields 5.
            int precedence = Code("wizard_ends", name);
            return precedence == 3 || precedence == 4 ? 10
                : (precedence == 2 ? 11 : precedence);
        }

        /// <summary>
        /// These three aliases return the same values as GeneralTypeCode, HoleTypeCode and
        /// EndConditionCode.
        /// </summary>
        public static int GeneralType(string name) { return GeneralTypeCode(name); }

        public static int HoleType(string name) { return HoleTypeCode(name); }

        public static int EndCondition(string name) { return EndConditionCode(name); }

        /// <summary>
        /// Unlike the code lookups, a null or unknown hole name gives null here rather than an
        /// exception.
        /// </summary>
        public static string FamilyForHole(string name)
        {
            return name == null || !Table("general_type_by_hole").TryGet(name, out JsonValue family)
                ? null : family.AsString();
        }

        public static string GeometryUnit(string property)
        {
            return property == null || !Table("geometry_units").TryGet(property, out JsonValue unit)
                ? null : unit.AsString();
        }

        /// <summary>
        /// Each role row is an object whose native_unit field holds the unit; a null or unknown
        /// role gives null.
        /// </summary>
        public static string ProfileDimensionUnit(string role)
        {
            return role == null || !Table("profile_dimension_roles").TryGet(role, out JsonValue row) ? null
                : ((JsonValue.Object)row).Get("native_unit").AsString();
        }

        /// <summary>
        /// True only when the role exists and its native_types array lists holeType by exact string
        /// match; a null argument or an unknown role gives false.
        /// </summary>
        public static bool ProfileDimensionApplies(string holeType, string role)
        {
            return role != null && holeType != null
                && Table("profile_dimension_roles").TryGet(role, out JsonValue row)
                && ((JsonValue.Array)((JsonValue.Object)row).Get("native_types")).Items.Any((value =>
                    value.AsString() == holeType));
        }

        /// <summary>
        /// The valid_properties table is keyed by hole type, and each entry lists the property
        /// names allowed for that type by exact match.
        /// </summary>
        public static bool PropertyApplies(string holeType, string property)
        {
            return holeType != null && property != null && Table("valid_properties").TryGet(holeType, out JsonValue values)
                && ((JsonValue.Array)values).Items.Any((value => value.AsString() == property));
        }

        /// <summary>
        /// Scans standards for the code and gives null when no entry matches, where HoleTypeName
        /// throws instead.
        /// </summary>
        public static string StandardName(int code)
        {
            foreach (var item in Table("standards").Items)
                if (((JsonValue.Number)item.Value).AsInt == code) return item.Key;
            return null;
        }

        /// <summary>
        /// Both the domain and the name must exist under choices, or PlanSchemaError names the pair
        /// as domain.name.
        /// </summary>
        public static int ChoiceCode(string domain, string name)
        {
            if (!Table("choices").TryGet(domain, out JsonValue values)
                || !((JsonValue.Object)values).TryGet(name, out JsonValue code))
                throw new PlanSchemaError("unknown native hole choice: " + domain + "." + name);
            return (int)((JsonValue.Number)code).AsInt;
        }

        public static int Choice(string domain, string name) { return ChoiceCode(domain, name); }

        /// <summary>
        /// Compares value with each stored code by exact double equality, so 2.0 matches a stored 2
        /// but 2.0000001 does not; an unknown domain gives false.
        /// </summary>
        public static bool ChoiceContains(string domain, double value)
        {
            return Table("choices").TryGet(domain, out JsonValue values)
                && ((JsonValue.Object)values).Items.Any((entry => ((JsonValue.Number)entry.Value).Value == value));
        }

        /// <summary>
        /// A JSON null at the key is read as absent.
        /// </summary>
        private static string Optional(JsonValue.Object row, string key)
        {
            return row.Get(key).IsNull() ? null : row.Get(key).AsString();
        }

        /// <summary>
        /// The key must hold an array, and each item in it is read as a string.
        /// </summary>
        private static string[] Strings(JsonValue.Object row, string key)
        {
            return ((JsonValue.Array)row.Get(key)).Items.Select((value => value.AsString())).ToArray();
        }

        public static NativeHoleCreator GetCreator(string generalType, string legacyType = null)
        {
            // The "swWzdLegacy" general type switches the lookup to legacy_creators keyed by
            // legacyType, and any other type is looked up in creators under its own name. So
            // GetCreator("swWzdLegacy", null) throws, because the key is null.
            bool legacy = generalType == "swWzdLegacy";
            string key = legacy ? legacyType : generalType;
            if (key == null || !Table(legacy ? "legacy_creators" : "creators").TryGet(key, out JsonValue value))
                throw new PlanSchemaError("unknown native hole creator: " + key);
            var creator = (JsonValue.Object)value;
            // Each parameter row must carry name, slot, quantity and the three string arrays,
            // while enum_domain and only_end may be JSON null; these filters feed
            // NativeHoleParameter.Applicable.
            var parameters = ((JsonValue.Array)creator.Get("parameters")).Items.Cast<JsonValue.Object>().Select((parameter => new NativeHoleParameter
            {
                Name = parameter.Get("name").AsString(),
                Slot = (int)((JsonValue.Number)parameter.Get("slot")).AsInt,
                Quantity = parameter.Get("quantity").AsString(),
                EnumDomain = Optional(parameter, "enum_domain"),
                OnlyEnd = Optional(parameter, "only_end"),
                ExcludedEnds = Strings(parameter, "excluded_ends"),
                OnlyStandards = Strings(parameter, "only_standards"),
                ExcludedStandards = Strings(parameter, "excluded_standards"),
            })).ToArray();
            // A new creator is built on every call, and its parameter array is wrapped read-only
            // in row order.
            return new NativeHoleCreator
            {
                UsesCatalog = ((JsonValue.Bool)creator.Get("uses_catalog")).Value,
                AcceptsSlotLength = ((JsonValue.Bool)creator.Get("accepts_slot_length")).Value,
                Parameters = Array.AsReadOnly(parameters),
            };
        }

        public static NativeHoleParameter GetParameter(string generalType, string legacyType, string name)
        {
            var creator = GetCreator(generalType, legacyType);
            // Matches by exact name and returns the first parameter with that name.
            var parameter = creator.Parameters.FirstOrDefault((item => item.Name == name));
            if (parameter == null)
                throw new PlanSchemaError("control is not in this native hole creator: " + name);
            return parameter;
        }

        /// <summary>
        /// Passes a null legacyType, so with a "swWzdLegacy" general type the lookup always throws.
        /// </summary>
        public static NativeHoleParameter GetParameter(string generalType, string name)
        {
            return GetParameter(generalType, null, name);
        }
    }
}
