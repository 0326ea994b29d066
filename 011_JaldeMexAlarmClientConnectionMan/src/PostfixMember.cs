/*
 * Holds one postfix token for Evaluate: either a logical operator, with IsOpType true and no Func,
 * or a row predicate whose result is pushed onto the stack.
 */
namespace JaldeMex.Alarm.Client.Connection.Manager
{
    using System;
    using System.Data;
    using Model.Interfaces;

    public class PostfixMember
    {
        public bool IsOpType { get; private set; }

        public Operator.LogicalOp Op { get; private set; }

        public Func<DataRow, bool> Func { get; private set; }

        public PostfixMember(Operator.LogicalOp op)
        {
            this.IsOpType = true;
            this.Op = op;
        }

        public PostfixMember(Func<DataRow, bool> func)
        {
            this.IsOpType = false;
            this.Func = func;
        }
    }
}
