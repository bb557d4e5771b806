/*
 * Holds one instruction input or output as its raw configured string and converts it to T on
 * demand. GetValueAsync treats text starting with '$' as a variable name and fetches that
 * variable's text from the execution context before converting, while GetAtRestValue converts the
 * raw text directly. Deserialize handles numbers, bool, string, enums and Version explicitly and
 * falls back to Json.NET for other types; Serialize turns values back into text. Conversion
 * failures are rethrown as InstructionRuntimeException naming the vector from VectorSpec.
 */
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Models.Variable
{
    public class VariableVector<T> : IVariableVector<T>
    {
        public VariableVector(string valueAtRest, VectorSpec vectorSpec)
        {
            ValueAtRest = valueAtRest;
            this.VectorSpec = vectorSpec;
        }

        public string ValueAtRest { get; }
        public VectorSpec VectorSpec { get; }

        public T GetAtRestValue()
        {
            // A null raw value returns default(T), e.g. 0, false or null, without calling the
            // converters.
            if (ValueAtRest == null)
            {
                return default(T);
            }

            return Deserialize(ValueAtRest);
        }

        public async Task<T> GetValueAsync(IInstructionExecutionContext instructionExecutionContext)
        {
            if (ValueAtRest == null)
            {
                return default(T);
            }

            var rawValue = ValueAtRest;
            if (ValueAtRest.StartsWith("$"))
            {
                // The whole text, '$' included, is the variable name, e.g. '$GLOBAL_packageName';
                // the fetched text is then converted exactly like a literal.
                rawValue = await instructionExecutionContext.GetVariableValueAsync(ValueAtRest).ConfigureAwait(false);
            }

            return Deserialize(rawValue);
        }

        public string SerializeValue(T value)
        {
            return Serialize(value);
        }

        private T Deserialize(string value)
        {
            try
            {
                var type = typeof(T);

                if (type == typeof(int))
                {
                    // NumberStyles.Integer with the invariant culture accepts ' -42 ' but rejects
                    // '1,000' and '4.0', which throw and are wrapped below.
                    return (T)(object)int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
                }

                if (type == typeof(long))
                {
                    return (T)(object)long.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
                }

                if (type == typeof(double))
                {
                    // NumberStyles.Float allows a decimal point and an exponent but no group
                    // separator: '1.5e3' gives 1500, while '1,500' throws.
                    return (T)(object)double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
                }

                if (type == typeof(float))
                {
                    return (T)(object)float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
                }

                if (type == typeof(bool))
                {
                    // bool.Parse accepts 'true' or 'False' in any letter case, but '1' or 'yes'
                    // throws.
                    return (T)(object)bool.Parse(value);
                }

                if (type == typeof(string))
                {
                    return (T)(object)value;
                }

                if (type.IsEnum)
                {
                    // Enum.Parse here is case-sensitive and takes either a member name or a
                    // numeric string.
                    return (T)Enum.Parse(type, value);
                }

                if (type == typeof(Version))
                {
                    return (T)(object)Version.Parse(value);
                }

                // By default, assume json is passed, therein.
                return (T)JsonConvert.DeserializeObject(value, type);
            }
            catch (Exception e)
            {
                // Wrapping also covers null text reaching a numeric, bool or Version parse, e.g. a
                // '$' variable whose fetched text is null read as int.
                throw new InstructionRuntimeException($"Could not deserialize the variable vector '{this.VectorSpec.Name}' value", e);
            }
        }

        private string Serialize(T value)
        {
            try
            {
                var type = typeof(T);

                if (type.IsAssignableFrom(typeof(int)))
                    return string.Format("{0}", value);

                if (type.IsAssignableFrom(typeof(long)))
                    return string.Format("{0}", value);

                // double and float are written with 'G' in the invariant culture, so 1.5 becomes
                // '1.5' on any machine and parses back in Deserialize.
                if (type.IsAssignableFrom(typeof(double)))
                    return string.Format(CultureInfo.InvariantCulture, "{0:G}", value);

                if (type.IsAssignableFrom(typeof(float)))
                    return string.Format(CultureInfo.InvariantCulture, "{0:G}", value);

                if (type.IsAssignableFrom(typeof(bool)))
                    return string.Format("{0}", value);

                if (type.IsAssignableFrom(typeof(string)))
                    return string.Format("{0}", value);

                if (type.IsAssignableFrom(typeof(Enum)))
                    return string.Format("{0}", value);

                return JsonConvert.SerializeObject(value);
            }
            catch (Exception e)
            {
                throw new InstructionRuntimeException($"Could not serialize the variable vector '{this.VectorSpec.Name}' value", e);
            }
        }
    }
}
