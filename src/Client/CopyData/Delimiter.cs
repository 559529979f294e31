/*
 * Represents the separator that record copy routines place between fields or records: a single
 * character, the platform line break, a character sequence, or nothing. Delimiter holds one
 * optional character, and an unset character means no delimiter. The two subclasses replace that
 * character with their own text through ToString. Equality goes through overloaded operators; the
 * base operator hands a subclass operand to that subclass's own operator. Implicit conversions let
 * callers pass plain chars and receive chars or strings back.
 */
using System;
using CYRIVO.DataGate.Client.Properties;
using System.Diagnostics.CodeAnalysis;

namespace CYRIVO.DataGate.Client.CopyData
{
    public class Delimiter
    {
        /// <summary>
        /// Tracks presence separately from m_value, because the character zero cannot be stored as
        /// a real value.
        /// </summary>
        private bool m_valueSet = false;
        private char m_value = '\0';

        /// <summary>
        /// Delimeter constant for functions: CopyInto and CopyFrom
        /// </summary>
        public static Delimiter None { get { return new Delimiter(); } }

        /// <summary>
        /// Delimeter constant for functions: CopyInto and CopyFrom
        /// </summary>
        public static Delimiter NewLine { get { return new NewLineDelimeter(); } }

        /// <summary>
        /// Delimeter constant for functions: CopyInto and CopyFrom
        /// </summary>
        public static Delimiter StarAll { get { return new Delimiter('\n'); } }

        /// <summary>
        /// Delimeter constant for functions: CopyInto and CopyFrom
        /// </summary>
        public static Delimiter StarCRLF { get { return new MultiCharDelimiter("\r\n"); } }

        /// <summary>
        /// Delimeter constant for functions: CopyInto and CopyFrom
        /// </summary>
        public static Delimiter StartLF { get { return new Delimiter('\n'); } }

        /// <summary>
        /// Delimeter constant for functions: CopyInto and CopyFrom
        /// </summary>
        public static Delimiter StarCR { get { return new Delimiter('\r'); } }

        /// <summary>
        /// Delimeter constant for functions: CopyInto and CopyFrom
        /// </summary>
        public static Delimiter StarLFCR { get { return new MultiCharDelimiter("\n\r"); } }

        /// <summary>
        /// References that are both null are equal, and null is never equal to an instance. Subclass
        /// instances defer to their own operators. Two other unset delimiters are equal, and an
        /// unset delimiter never equals a set one. Otherwise the
        /// characters are compared, so new Delimiter('\n') == StartLF.
        /// </summary>
        public static bool operator ==(Delimiter lval, Delimiter rval)
        {
            if ((object)lval == null && (object)rval == null) return true;
            if ((object)lval == null || (object)rval == null) return false;
            if (lval is NewLineDelimeter) return (NewLineDelimeter)lval == rval;
            if (rval is NewLineDelimeter) return lval == (NewLineDelimeter)rval;
            if (lval is MultiCharDelimiter) return (MultiCharDelimiter)lval == rval;
            if (rval is MultiCharDelimiter) return lval == (MultiCharDelimiter)rval;
            if (lval.IsStarNone && rval.IsStarNone) return true;
            if (lval.IsStarNone || rval.IsStarNone) return false;

            return lval.Value == rval.Value;
        }
        public static bool operator !=(Delimiter lval, Delimiter rval)
        {
            return !(lval == rval);
        }

        public char ToChar()
        {
            return this.Value;
        }
        /// <summary>
        /// A null reference converts to the zero character. An unset delimiter goes through Value
        /// and throws InvalidOperationException.
        /// </summary>
        public static implicit operator char(Delimiter delim)
        {
            if (delim == null) return (char)0;

            return delim.ToChar();
        }
        /// <summary>
        /// Because the setter treats zero as a clear, FromChar('\0') yields a delimiter that equals
        /// None.
        /// </summary>
        public static Delimiter FromChar(char ch)
        {
            Delimiter newDelimiter = new Delimiter();
            newDelimiter.Value = ch;
            return newDelimiter;

        }
        public static implicit operator Delimiter(char ch)
        {
            return FromChar(ch);
        }

        /// <summary>
        /// A null reference gives the empty string. Any other delimiter uses its own virtual
        /// ToString, so subclasses supply their multi-character text.
        /// </summary>
        public static implicit operator string(Delimiter delim)
        {
            if (delim == null)
                return String.Empty;

            return delim.ToString();
        }

        public Delimiter()
        {
        }
        public Delimiter(char value) : this()
        {
            this.Value = value;
        }

        /// <summary>
        /// True until a non-zero character has been assigned, and true again after ClearValue.
        /// </summary>
        public bool IsStarNone
        {
            get { return !m_valueSet; }
        }

        /// <summary>
        /// The getter refuses to return the placeholder zero, so callers must check IsStarNone
        /// first or handle the exception.
        /// </summary>
        public virtual char Value
        {
            get
            {
                if (this.IsStarNone)
                    throw new InvalidOperationException(CopyDataMessages.Delimiter_NoValueSet);

                return m_value;
            }
            set
            {
                // Assigning '\0' clears the value instead of storing it, which keeps zero reserved
                // as the no-delimiter marker.
                if (value == '\0')
                {
                    this.ClearValue();
                    return;
                }
                m_valueSet = true;
                m_value = value;
            }
        }

        /// <summary>
        /// Only the flag is reset. The old character stays in m_value but can no longer be read.
        /// </summary>
        public void ClearValue()
        {
            m_valueSet = false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        /// <summary>
        /// A boxed char is converted into a Delimiter first, so d.Equals('\r') compares the same
        /// way as d == '\r'.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Delimiter)
                return this == (Delimiter)obj;
            if (obj is char)
            {
                char ch = (char)obj;
                return this == (Delimiter)ch;
            }
            return false;
        }
        /// <summary>
        /// Gives a one-character string when a value is set and the empty string for no delimiter.
        /// </summary>
        public override string ToString()
        {
            if (None != this)
                return new String(this.Value, 1);

            return String.Empty;
        }
    }

    /// <summary>
    /// Stands for the environment's line break. It never sets the base character, so its text comes
    /// only from ToString.
    /// </summary>
    public class NewLineDelimeter : Delimiter
    {
        public static bool operator != (NewLineDelimeter a, Delimiter b)
        {
            return ! (a == b);
        }
        public static bool operator !=(Delimiter a, NewLineDelimeter b)
        {
            return !(a == b);
        }
        /// <summary>
        /// Equality is decided only by whether the other operand is also a NewLineDelimeter, and
        /// the left operand is ignored.
        /// </summary>
        public static bool operator == (NewLineDelimeter a, Delimiter b)
        {
            return (b is NewLineDelimeter);
        }
        public static bool operator ==(Delimiter a, NewLineDelimeter b)
        {
            return (a is NewLineDelimeter);
        }

        public override string ToString()
        {
            return Environment.NewLine;
        }
        /// <summary>
        /// Both accessors throw, because this delimiter has no single character to give or take.
        /// </summary>
        public override char Value
        {
            get { throw new InvalidOperationException(); }
            set { throw new InvalidOperationException(); }
        }
        public override bool Equals(object obj)
        {
            return obj is NewLineDelimeter || base.Equals(obj);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Holds a string separator such as "\r\n" in its own field and compares by text instead of by
    /// character.
    /// </summary>
    public class MultiCharDelimiter : Delimiter
    {

        private string m_value;
        
        public static bool operator !=(MultiCharDelimiter a, Delimiter b)
        {
            return !(a == b);
        }
        public static bool operator !=(Delimiter a, MultiCharDelimiter b)
        {
            return !(a == b);
        }
        /// <summary>
        /// Compares the other delimiter's ToString with this text, ordinally. For example, StarCRLF
        /// == new Delimiter('\n') compares "\r\n" with "\n" and gives false. An empty
        /// MultiCharDelimiter equals None because both give the empty string.
        /// </summary>
        public static bool operator ==(MultiCharDelimiter a, Delimiter b)
        {
            if ((object)a == null && (object)b == null) return true;
            if ((object)a == null || (object)b == null) return false;
            return b.ToString().Equals(a.Value, StringComparison.Ordinal);
        }
        public static bool operator ==(Delimiter a, MultiCharDelimiter b)
        {
            return (b == a);
        }

        /// <summary>
        /// Starts from the empty string so that Value and ToString never return null.
        /// </summary>
        internal MultiCharDelimiter() : base ()
        {
            m_value = String.Empty;
        }
        internal MultiCharDelimiter(string value) : this()
        {
            this.Value = value;
        }

        /// <summary>
        /// Hides the base character property. Through a Delimiter reference, the base getter
        /// applies and throws because no character is set.
        /// </summary>
        public new string Value
        {
            get
            {
                return m_value;
            }
            set
            {
                // A null assignment is stored as the empty string.
                m_value = value ?? String.Empty;
            }
        }

        public override string ToString()
        {
            return m_value;
        }
        /// <summary>
        /// Any Delimiter with the same text matches. A NewLineDelimeter matches when
        /// Environment.NewLine equals this string.
        /// </summary>
        public override bool Equals(object obj)
        {
            Delimiter o = obj as Delimiter;
            return ((object)o != null && this.Value.Equals(o.ToString(), StringComparison.Ordinal));
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
