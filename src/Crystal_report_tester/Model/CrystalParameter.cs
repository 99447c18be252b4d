/*
 * Immutable holder for one report parameter's name, its value as text and its Crystal value kind,
 * all set by the constructor.
 */
using CrystalDecisions.Shared;

namespace Crystal_report_tester.Model
{
    public class CrystalParameter
    {
        public CrystalParameter(string name, string value, ParameterValueKind type)
        {
            Name = name;
            Value = value;
            Type = type;
        }

        public string Name { get; }

        public string Value { get; }

        public ParameterValueKind Type { get; }
    }
}
