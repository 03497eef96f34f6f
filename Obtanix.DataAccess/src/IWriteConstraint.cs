using System;
using System.Globalization;
using Obtanix.Sid;

namespace Obtanix.DataAccess
{
    public delegate void WriteConstraintReadyDelegate(IWriteConstraint writeConstraint);

    /// <summary>
    /// A rule that dictates which values may be written to a parameter.
    /// </summary>
    public interface IWriteConstraint : IDisposable
    {
        TextValue Minimum { get; }
        TextValue Maximum { get; }
        string ToString(string numberFormat, CultureInfo cultureInfo);
        bool IsValid(TextValue value);
        bool IsReady();
        event WriteConstraintReadyDelegate WriteConstraintReady;
    }
}
