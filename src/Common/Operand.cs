/*
 * Models selection expressions as trees in which RelationalOp compares two Operand values and
 * LogicalOp joins two CondOp subexpressions, each keeping its operator as a CondType. Each Operand
 * subclass sets only one of StarValue, Constant or Field in its constructor.
 */
namespace CYRIVO.DataGate.Common
{
  /// <summary>
  /// An operand of a selection expression: a star value, a constant or a field, told apart by Type.
  /// </summary>
  internal abstract class Operand
  {
    protected Operand(OpType type)
    {
      Type = type;
    }
    public OpType Type { get; private set; }
    public StarValue StarValue { get; protected set; }
    public string Constant { get; protected set; }
    public FormatField Field { get; protected set; }
  }

  internal class StarOperand : Operand
  {
    public StarOperand(StarValue starVal) : base(OpType.StarOperand)
    {
      StarValue = starVal;
    }
  }

  internal class ConstantOperand : Operand
  {
    /// <summary>
    /// The caller supplies the OpType here, while star and field operands fix their own.
    /// </summary>
    public ConstantOperand(OpType op, string constant) : base(op)
    {
      Constant = constant;
    }
  }

  internal class FieldOperand : Operand
  {
    public FieldOperand(FormatField field)
      : base(OpType.Field)
    {
      Field = field;
    }
  }

  internal class CondOp
  {
    public CondOp(CondType op)
    {
      Operator = op;
    }
    public CondType Operator { get; private set; }
  }

  internal class LogicalOp : CondOp
  {
    public LogicalOp(CondType op) : base(op) { }
    /// <summary>
    /// Either side may be a RelationalOp or another LogicalOp, which lets expressions nest.
    /// </summary>
    public CondOp LeftExpr { get; set; }
    public CondOp RightExpr { get; set; }
  }

  internal class RelationalOp : CondOp
  {
    public RelationalOp(CondType op) : base(op) { }
    public Operand LeftOperand { get; set; }
    public Operand RightOperand { get; set; }
  }
}
