// Stand-in of the CAD host's runtime API (Itjp.Ijcad.Runtime): error, command attribute, class info and angle text.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Itjp.Ijcad.Runtime
{
    /// <summary>
    /// Runtime types: a host exception carrying an ErrorStatus, a command attribute allowed several
    /// times on one method, one cached RXClass per type kept in a locked dictionary, and angle text
    /// as decimal degrees in invariant culture.
    /// </summary>
    public enum ErrorStatus
    {
        OK = 0,
        NotApplicable,
        InvalidInput,
        NullObjectId,
        WasErased,
        KeyNotFound,
        DuplicateKey,
        NotOpenForWrite,
        NoActiveTransactions,
        InvalidDxfCode
    }

    // The host's error: Message is the status name unless a message is given.
    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus) : this(errorStatus, errorStatus.ToString())
        {
        }

        public Exception(ErrorStatus errorStatus, string message) : base(message)
        {
            ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; }
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Transparent = 1,
        UsePickSet = 2,
        Redraw = 4,
        NoNewStack = 0x10000,
        Session = 0x200000
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(null, globalName, CommandFlags.Modal)
        {
        }

        public CommandMethodAttribute(string group, string globalName, CommandFlags flags)
        {
            GroupName = group;
            GlobalName = globalName;
            Flags = flags;
        }

        public string GroupName { get; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    public abstract class RXObject
    {
        private static readonly Dictionary<Type, RXClass> Classes = new Dictionary<Type, RXClass>();

        // One RXClass per type, so classes compare by reference.
        public static RXClass GetClass(Type type)
        {
            lock (Classes)
            {
                if (!Classes.TryGetValue(type, out var c))
                {
                    Classes[type] = c = new RXClass(type.Name);
                }
                return c;
            }
        }
    }

    public sealed class RXClass
    {
        internal RXClass(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }

    // Angles as decimal degrees text (invariant culture).
    public static class Converter
    {
        public static string AngleToString(double value) =>
            (value * 180 / Math.PI).ToString("0.########", CultureInfo.InvariantCulture);

        public static double StringToAngle(string value) =>
            double.Parse(value.Trim().TrimEnd('d', 'D', '\u00b0'), NumberStyles.Float, CultureInfo.InvariantCulture) * Math.PI / 180;
    }
}
