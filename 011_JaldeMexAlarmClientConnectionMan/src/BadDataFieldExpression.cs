/*
 * Supplies an IDataFieldExpression whose IsMatch rejects every row; the protected constructor
 * leaves the static Create as the way to obtain one.
 */
using System.Data;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    internal class BadDataFieldExpression : IDataFieldExpression
    {
        protected BadDataFieldExpression() { }
        public bool IsMatch(DataRow row)
        {
            return false;
        }

        public static IDataFieldExpression Create()
        {
            return new BadDataFieldExpression();
        }
    }
}
