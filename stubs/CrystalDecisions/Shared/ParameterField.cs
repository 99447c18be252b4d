// Stand-in for the SAP Crystal Reports runtime's parameter types, with only what this project calls.
using System.Collections.Generic;

namespace CrystalDecisions.Shared
{
    /// <summary>
    /// The Crystal runtime's ParameterValueKind also has CurrencyParameter and TimeParameter; this
    /// stub lacks them, so parsing those names fails.
    /// </summary>
    public enum ParameterValueKind
    {
        StringParameter,
        NumberParameter,
        BooleanParameter,
        DateParameter,
        DateTimeParameter
    }

    public class ParameterField
    {
        public ParameterField(string name, ParameterValueKind parameterValueType, string reportName)
        {
            Name = name;
            ParameterValueType = parameterValueType;
            ReportName = reportName;
        }

        public string Name { get; }

        public ParameterValueKind ParameterValueType { get; }

        public string ReportName { get; }

        public object CurrentValue { get; internal set; }
    }

    public class ParameterFields : List<ParameterField>
    {
        public ParameterField this[string name]
        {
            get { return Find(field => field.Name == name); }
        }
    }

    public class ParameterRangeValue
    {
        public object StartValue { get; set; }

        public object EndValue { get; set; }
    }
}
