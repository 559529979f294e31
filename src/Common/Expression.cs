/*
 * Parses a text selection expression against a record format into a tree of logical and relational
 * nodes, all at construction time, and exposes the result as Root. A recursive-descent parser
 * walks the grammar below through one shared look-ahead reader, each rule consuming characters and
 * then calling the rule beneath it. Errors don't stop the descent: ThrowCatch records them, later
 * steps check AnyErrors, and Parse turns the collected list into one thrown exception once the top
 * rule returns. Field names are resolved and operand types checked while parsing, and relations
 * between two constants are folded into always-true or always-false nodes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CYRIVO.DataGate.Client.Properties;

namespace CYRIVO.DataGate.Common {

internal class Expression : IDisposable {

	#region Class data

	private readonly FormatDef m_format;
	/// <summary>
	/// Errors gathered over the whole parse; when it is non-empty, the tree in Root may be
	/// incomplete or null.
	/// </summary>
	private readonly List<Exception> m_errors;
	/// <summary>
	/// Shared cursor over the expression text; every parse method advances it, so the order in
	/// which rules call each other decides what gets consumed. Set to null on dispose.
	/// </summary>
	private LookAheadStringReader m_reader;

	#endregion

	#region Construction

	public Expression( FormatDef format, string expression ) {
		m_reader = new LookAheadStringReader(expression);
		m_format = format;
		m_errors = new List<Exception>();
		Root = null;
		// Parsing runs here, so a malformed expression makes the constructor throw and no instance
		// is returned.
		Parse();
	}

	/// <summary>
	/// Throwing before storing gives the exception a populated stack trace; it is then kept rather
	/// than propagated, so the parser can continue and report further errors.
	/// </summary>
	private void ThrowCatch( Exception exception ) {
		try {
			throw exception;
		}
		catch ( Exception e ) {
			m_errors.Add(e);
		}
	}

	public bool AnyErrors {
		get {
			return m_errors.Any();
		}
	}

	public CondOp Root { get; private set; }

	#endregion

	#region Parser

	/// <summary>
	/// Skips only the space character (code 32); tabs and line breaks are left in place and end up
	/// as unexpected input.
	/// </summary>
	private void EatSpace() {
		while ( m_reader.Peek() != -1 && m_reader.Peek() == 32 ) m_reader.Read();
	}

	/*
		Given an expression, like:

		(ORDYEAR=NL'*LOVAL' & ORDYEAR=NL'*HIVAL') | ORYEAR=''

		the parser will parse it into a tree structure that represents the
		data structure to be used by the data selection/retrieval engine.
		This is the grammar of the CYRIVO data expression:

		<ROOT> ::= <OR-OP> | null

		<OR-OP> ::= <AND-OP> <OR-PRIME>

		<OR-PRIME> ::= '|' <OR-OP> | null

		<AND-OP> ::= <FACTOR> <AND-PRIME>

		<AND-PRIME> ::= '&' <AND-OP> | null

		<FACTOR> ::= '(' <OR-OP> ')' | <REL>

		<REL> ::= <OPERAND> <REL-TYPE> <OPERAND> | <STAR-OP>

		<REL-TYPE> ::= '>=' | '<=' | '<>' | '!=' | 'GT' | 'LT' | 'EQ' | 'GE' | 'LE' | 'NE' | 'NL' | 'NG' | '<' | '>' | '='

		<STAR-OP> ::= <OPERAND>(relation only is *TRUE or *FALSE.)

		<OPERAND>	::= <LIT> | <NUMLIT> | <FIELDNAME> | <QSTR> | <NUM> | '<' <NUM> '|' <QSTR> '>' | '[' <NUM> '|' <QSTR> ']'
			depending on context.
	*/

	private void Parse() {
		EatSpace();
		Root = OrOp();
		// Text left over after the top rule, such as the stray ')' in "A=1)", is reported as
		// operator-expected, but only when nothing failed earlier.
		if ( !AnyErrors && m_reader.Read() != -1 ) ThrowCatch(new dgException(dgErrorNumber.dgEcOPEREXP));
		if ( AnyErrors ) {
			Exception exceptionToThrow;
			// A single error is passed on as it is, several are bundled in an AggregateException,
			// and either way the result becomes the inner exception of a compiler error.
			if ( m_errors.Count == 1 ) exceptionToThrow = m_errors.First();
			else exceptionToThrow = new AggregateException(MiscMessages.Expression_ParseErrors, m_errors);
			throw new dgException(dgErrorNumber.dgECOMPILER, exceptionToThrow);
		}
	}


	/// <summary>
	/// OR binds looser than AND because OrOp combines AndOp results. Recursing on the right makes
	/// the tree lean right: "a|b|c" becomes OR(a, OR(b, c)).
	/// </summary>
	private CondOp OrOp() {
		CondOp left = AndOp();
		CondOp right = OrPrime();
		if ( right != null ) {
			left = OrNode(left, right);
		}
		return left;
	}

	private static LogicalOp OrNode( CondOp left, CondOp right ) {
		return new LogicalOp(CondType.OR) { LeftExpr = left, RightExpr = right };
	}

	private CondOp OrPrime() {
		// The word OR is matched case-insensitively by its two letters alone, so no space is
		// needed after it.
		if ( IsNextAnyOf('|') || IsNextAnyOf("OR") ) {
			// When the '|' symbol didn't match, the two reads consume the letters of OR.
			if ( !ReadIfEqualTo('|') ) { m_reader.Read(); m_reader.Read(); } // EATOR
			EatSpace();                    // SKIPSP
			return OrOp();
		}
		return null;
	}

	private CondOp AndOp() {
		CondOp left = Factor();
		CondOp right = AndPrime();
		if ( right != null ) {
			left = AndNode(left, right);
		}
		return left;
	}

	private static LogicalOp AndNode( CondOp left, CondOp right ) {
		return new LogicalOp(CondType.AND) { LeftExpr = left, RightExpr = right };
	}

	private CondOp AndPrime() {
		if ( IsNextAnyOf('&') || IsNextAnyOf("AND") ) {
			// When '&' didn't match, the three reads consume the letters of AND.
			if ( !ReadIfEqualTo('&') ) { m_reader.Read(); m_reader.Read(); m_reader.Read(); } // EATAND
			EatSpace();
			return AndOp();
		}
		return null;
	}

	private CondOp Factor() {
		CondOp root;
		// A parenthesised group restarts at the OR level; if the inner parse yields nothing, the
		// closing parenthesis isn't checked, so no second error is piled on the first.
		if ( ReadIfEqualTo('(') ) {
			EatSpace();
			root = OrOp();
			if ( root != null ) {
				if ( ReadIfEqualTo(')') ) EatSpace();
				else {
					root = null;
					ThrowCatch(new dgException(dgErrorNumber.dgEcRPAREXP));
				}
			}
		}
		else
			root = GetRelation();
		return root;
	}

	private RelationalOp GetRelation() {
		RelationalOp root = null;
		Operand leftOp = GetOperand();
		if ( leftOp != null ) {
			// A *TRUE or *FALSE operand is a complete relation on its own; no operator or right
			// operand is read.
			if ( leftOp.Type == OpType.StarOperand ) {
				switch ( leftOp.StarValue ) {
					case StarValue.StarFalse:
					default:
						root = new RelationalOp(CondType.ALLF);
						break;
					case StarValue.StarTrue:
						root = new RelationalOp(CondType.ALLT);
						break;
				}
			}
			else {
				CondType rel = GetRelType();
				EatSpace();
				if ( rel != CondType.NONE ) {
					Operand rightOp = GetOperand();
					if ( rightOp != null ) {
						bool bothConst;
						VerifyOperand(leftOp, rightOp, out bothConst);
						// Once any error has been recorded, no node is built and GetRelation
						// returns null.
						if ( !AnyErrors ) {
							if ( bothConst )
								root = ResolveConstRelation(rel, leftOp, rightOp); // Convert to all true or false if possible
							else
								root = new RelationalOp(rel) { LeftOperand = leftOp, RightOperand = rightOp };
						}
					}
				}
			}
		}
		return root;
	}


	/// <summary>
	/// Both constants must have the same type. Character constants compare ordinally and numeric
	/// ones by subtracting their parsed values, and the sign of the result decides the outcome.
	/// Example: 5 LT 10 gives 5 - 10 = -5, which is below zero, so the node becomes ALLT.
	/// </summary>
	private RelationalOp ResolveConstRelation( CondType rel, Operand leftOp, Operand rightOp ) {
		if ( leftOp.Type != rightOp.Type ) {
			ThrowCatch(new dgException(dgErrorNumber.dgEcOPNTYPE));
			return null;
		}

		double result;
		if ( leftOp.Type == OpType.Character ) {
			result = String.CompareOrdinal(leftOp.Constant, rightOp.Constant);
		}
		else if ( leftOp.Type == OpType.Number ) {
			result = Double.Parse(leftOp.Constant, NumberStyles.Float, CultureInfo.InvariantCulture) - Double.Parse(rightOp.Constant, NumberStyles.Float, CultureInfo.InvariantCulture);
		}
		else {
			ThrowCatch(new dgException(dgErrorNumber.dgEcINVCONST));
			return null;
		}

		// Relation types not handled in the switch leave cond false, which produces ALLF.
		bool cond = false;
		switch ( rel ) {
			case CondType.EQ:
				cond = result.Equals(0.0);
				break;
			case CondType.NEQ:
				cond = !result.Equals(0.0);
				break;
			case CondType.GT:
				cond = result > 0.0;
				break;
			case CondType.GTEQ:
				cond = result >= 0.0;
				break;
			case CondType.LT:
				cond = result < 0.0;
				break;
			case CondType.LTEQ:
				cond = result <= 0.0;
				break;
		}

		return new RelationalOp(cond ? CondType.ALLT : CondType.ALLF);
	}

	/// <summary>
	/// Exactly five data types count as numeric; VerifyOperand treats every other type as character
	/// data.
	/// </summary>
	private static bool IsNumeric( FormatField field ) {
		var type = field.FieldAttr.DataType;

		if ( type == DataTypes.Zoned ||
			 type == DataTypes.Packed ||
			 type == DataTypes.Binary ||
			 type == DataTypes.Float ||
			 type == DataTypes.Integer ) return true;

		return false;
	}

	/// <summary>
	/// Two fields must both be numeric or both non-numeric; numeric fields must also share a data
	/// type and, unless packed or zoned, a length. A field compared with a constant needs a Number
	/// constant if it is numeric and a Character constant otherwise. bothConst is set only when
	/// neither side is a field.
	/// </summary>
	private void VerifyOperand( Operand leftOp, Operand rightOp, out bool bothConst ) {
		bothConst = false;
		if ( AnyErrors ) return;

		if ( leftOp.Type == OpType.Field ) {
			FormatField field = leftOp.Field;
			if ( rightOp.Type == OpType.Field ) {
				FormatField field2 = rightOp.Field;
				// Both fields - check if same type
				if ( IsNumeric(field2) != IsNumeric(field) ) {
					ThrowCatch(new dgException(dgErrorNumber.dgEcOPNTYPE));
					return;
				}
				// If numeric fields, check for same size
				if ( IsNumeric(field2) ) {
					var ztype = field.FieldAttr.DataType;
					if ( ztype != field2.FieldAttr.DataType ) {
						ThrowCatch(new dgException(dgErrorNumber.dgEcOPNTYPE));
						return;
					}
					if ( ztype != DataTypes.Packed && ztype != DataTypes.Zoned ) {
						if ( field.Length != field2.Length ) {
							ThrowCatch(new dgException(dgErrorNumber.dgEcOPNTYPE));
							return;
						}
					}
				}
			}
			else {
				// Right op not a field
				// Field numeric and right op not numeric, or vice versa
				if ( !IsNumeric(field) ^ (rightOp.Type == OpType.Character) ) {
					ThrowCatch(new dgException(dgErrorNumber.dgEcINVCONST));
					return;
				}
			}
		}
		else {
			// Left op not a field
			if ( rightOp.Type == OpType.Field ) {
				// Right op is a field and left op isn't and left op type mismatch
				if ( !IsNumeric(rightOp.Field) ^ (leftOp.Type == OpType.Character) ) {
					ThrowCatch(new dgException(dgErrorNumber.dgEcINVCONST));
					return;
				}
			}
			else bothConst = true;
		}
	}

	/// <summary>
	/// Two-character operators and words are tried before single characters, so "&lt;=" isn't read
	/// as "&lt;" followed by "=". The words match case-insensitively, and NL maps to GTEQ and NG to
	/// LTEQ.
	/// </summary>
	private CondType GetRelType() {
		if ( ReadIfEqualTo(">=", "NL", "GE") ) return CondType.GTEQ;
		if ( ReadIfEqualTo("<=", "NG", "LE") ) return CondType.LTEQ;
		if ( ReadIfEqualTo("<>", "!=", "NE") ) return CondType.NEQ;
		if ( ReadIfEqualTo("LT") ) return CondType.LT;
		if ( ReadIfEqualTo("GT") ) return CondType.GT;
		if ( ReadIfEqualTo("EQ") ) return CondType.EQ;

		// Falls back to a single character; anything else records operator-expected and returns
		// NONE without consuming input.
		int ch = m_reader.Peek();
		CondType type = CondType.NONE;
		switch ( ch ) {
			case '<':
				type = CondType.LT;
				break;
			case '=':
				type = CondType.EQ;
				break;
			case '>':
				type = CondType.GT;
				break;
		}

		if ( type != CondType.NONE ) m_reader.Read();
		else ThrowCatch(new dgException(dgErrorNumber.dgEcOPEREXP));
		return type;
	}

	/// <summary>
	/// The first character picks the operand kind. Quotes or '&lt;' start a character constant; a
	/// digit, '-' or '[' starts a number; '*' starts a star value; and a letter or one of $ # @
	/// &amp; starts a field name. Trailing spaces are consumed afterwards.
	/// </summary>
	private Operand GetOperand() {
		Operand result;
		if ( IsNextAnyOf('\'', '"', '<') )
			result = GetCharacterOperand();
		else if ( IsNextAnyDigit() || IsNextAnyOf('-', '[') )
			result = GetNumericOperand();
		else if ( IsNextAnyOf('*') )
			result = GetStarOperand();
		else if ( IsNextAnyAlphabetic() || IsNextAnyOf('$', '#', '@', '&') )
			result = GetFieldOperand();
		else {
			ThrowCatch(new dgException(dgErrorNumber.dgEcOPEREXP));
			return null;
		}
		EatSpace();
		return result;
	}

	/// <summary>
	/// Name characters are read until a non-name character appears or 32 have been collected;
	/// reaching 32 reports an invalid length, so valid names have at most 31 characters. Unknown
	/// names are reported with the name attached.
	/// </summary>
	private Operand GetFieldOperand() {
		var sb = new StringBuilder();
		while ( (IsNextAnyAlphabetic() || IsNextAnyDigit() || IsNextAnyOf('*', '$', '#', '@', '&', '_')) && sb.Length < 32 ) sb.Append((Char)m_reader.Read());
		string fieldName = sb.ToString();
		dgErrorNumber dgEcxxx;
		if ( fieldName.Length < 32 ) {
			FormatField field = m_format.FieldCollection.GetFieldByName(fieldName);
			if ( field != null ) {
				return new FieldOperand(field);
			}
			dgEcxxx = dgErrorNumber.dgEcFLDNOTFND;
		}
		else dgEcxxx = dgErrorNumber.dgEcFLDINVLEN;

		ThrowCatch(new dgException(dgEcxxx, 0, dgErrorClass.dgEC_Unknown, null, fieldName));
		return null;
	}

	/// <summary>
	/// Reads up to 31 letters or digits after '*', upper-casing them, so "*true" equals "*TRUE".
	/// Any other word is reported, with its text cut to 30 characters.
	/// </summary>
	private StarOperand GetStarOperand() {
		var sb = new StringBuilder();
		if ( ReadIfEqualTo('*') ) {
			while ( (IsNextAnyAlphabetic() || IsNextAnyDigit()) && sb.Length < 31 )
				sb.Append(Char.ToUpper((Char)m_reader.Read(), CultureInfo.InvariantCulture));
		}
		else {
			ThrowCatch(new dgException(dgErrorNumber.dgEcINVCONST));
			return null;
		}

		if ( sb.Length < 31 ) {
			if ( sb.ToString() == "FALSE" ) return new StarOperand(StarValue.StarFalse);
			else if ( sb.ToString() == "TRUE" ) return new StarOperand(StarValue.StarTrue);
		}

		if ( sb.Length > 30 ) sb.Length = 30;

		string constant = "*" + sb.ToString();
		ThrowCatch(new dgException(dgErrorNumber.dgEcINVCONST, 0, dgErrorClass.dgEC_Unknown, null, constant));
		return null;
	}

	/// <summary>
	/// Bracket form: in "[3|abc]" the count 3 is read, then exactly three characters of any kind,
	/// then ']', and the result is still a Number constant holding "abc". The count must fit a
	/// ushort, and a missing count fails TryParse.
	/// </summary>
	private ConstantOperand GetNumericOperand() {
		var sb = new StringBuilder();
		if ( ReadIfEqualTo('[') ) {
			// [###|"char data"]
			while ( IsNextAnyDigit() ) sb.Append((char)m_reader.Read());
			ushort tokSize;
			if ( !ushort.TryParse(sb.ToString(), out tokSize) ) {
				ThrowCatch(new dgException(dgErrorNumber.dgEcINVCONSTLEN));
				return null;
			}
			if ( !ReadIfEqualTo('|') ) {
				ThrowCatch(new dgException(dgErrorNumber.dgEcQUOTEXP));
				return null;
			}
			sb.Clear();
			if ( !ReadString(tokSize, sb) || !ReadIfEqualTo(']') ) {
				ThrowCatch(new dgException(dgErrorNumber.dgEcQUOTEXP));
				return null;
			}
		}
		else {
			// either "-###.#####" or "###.#####" or "#####"
			if ( ReadIfEqualTo('-') ) sb.Append('-');

			if ( !IsNextAnyDigit() ) {
				ThrowCatch(new dgException(dgErrorNumber.dgEcNUMEXP));
				return null;
			}

			var foundDot = false;
			var foundE = false;
			while ( IsNextAnyDigit() || IsNextAnyOf('E', 'e', '.', '-') ) {
				int ch = m_reader.Read();
				if ( ch == (int)'.' ) {
					// '.'
					if ( foundDot || !IsNextAnyDigit() ) {
						ThrowCatch(new dgException(dgErrorNumber.dgEcINVCONST));
						return null;
					}
					foundDot = true;
				}
				else if ( ch == (int)'E' || ch == (int)'e' ) {
					// 'E'
					if ( foundE || (!IsNextAnyDigit() && !IsNextAnyOf('-')) ) {
						ThrowCatch(new dgException(dgErrorNumber.dgEcINVCONST));
						return null;
					}
					foundE = true;
				}
				else if ( ch == (int)'-' ) {
					if ( !foundE ) {
						ThrowCatch(new dgException(dgErrorNumber.dgEcINVCONST));
					}
				}
				sb.Append((Char)ch);
			}
		}

		// Check required length
		if ( sb.Length < 1 ) {
			ThrowCatch(new dgException(dgErrorNumber.dgEcINVCONST));
			return null;
		}

		string constant = sb.ToString();
		return new ConstantOperand(OpType.Number, constant);
	}

	/// <summary>
	/// A quoted value runs to the next quote of the same kind, so the other quote character may
	/// appear inside it; the "&lt;n|...&gt;" form reads exactly n characters. An empty value, such
	/// as '', is rejected.
	/// </summary>
	private ConstantOperand GetCharacterOperand() {
		var sb = new StringBuilder();
		// Captured before consuming, so ReadToNext and the closing check both use the same quote
		// kind.
		int quote = m_reader.Peek();

		if ( ReadIfEqualTo('"') || ReadIfEqualTo('\'') ) {
			ReadToNext(quote, sb);
			if ( !ReadIfEqualTo((char)quote) ) {
				ThrowCatch(new dgException(dgErrorNumber.dgEcQUOTEXP));
				return null;
			}
		}

		else if ( ReadIfEqualTo('<') ) {
			// <###|"char data">
			while ( IsNextAnyDigit() ) sb.Append((Char)m_reader.Read());

			ushort tokSize;
			if ( !ushort.TryParse(sb.ToString(), out tokSize) ) {
				ThrowCatch(new dgException(dgErrorNumber.dgEcINVCONSTLEN));
				return null;
			}
			if ( !ReadIfEqualTo('|') ) {
				ThrowCatch(new dgException(dgErrorNumber.dgEcQUOTEXP));
				return null;
			}
			sb.Clear();
			if ( !ReadString(tokSize, sb) || !ReadIfEqualTo('>') ) {
				ThrowCatch(new dgException(dgErrorNumber.dgEcQUOTEXP));
				return null;
			}
		}

		else {
			ThrowCatch(new dgException(dgErrorNumber.dgEcQUOTEXP));
			return null;
		}

		// Check for required value
		if ( sb.Length < 1 ) {
			ThrowCatch(new dgException(dgErrorNumber.dgEcINVCONST));
			return null;
		}

		string constant = sb.ToString();
		return new ConstantOperand(OpType.Character, constant);
	}

	#endregion

	#region Parse helpers

	/// <summary>
	/// Only ASCII letters qualify, compared in upper case.
	/// </summary>
	private bool IsNextAnyAlphabetic() {
		return IsNextAnyOf(true, "abcdefghijklmnopqrstuvwxyz".ToCharArray());
	}
	private bool IsNextAnyDigit() {
		return IsNextAnyOf(false, "0123456789".ToCharArray());
	}
	private bool IsNextAnyOf( bool ignoreCase, params char[] chars ) {
		int c = m_reader.Peek();
		// At end of input nothing matches.
		if ( c == -1 ) return false;
		if ( ignoreCase ) {
			c = Char.ToUpperInvariant((char)c);
		}
		return chars.Any(ch => {
			var ch1 = ignoreCase ? Char.ToUpperInvariant(ch) : ch;
			return c == ch1;
		});
	}
	/// <summary>
	/// The char overloads default to case-insensitive matching, which is why 'E' also accepts 'e'
	/// in numbers.
	/// </summary>
	private bool IsNextAnyOf( params char[] c ) {
		return IsNextAnyOf(true, c);
	}
	private bool IsNextAnyOf( StringComparison sc, params string[] s ) {
		// Peek(len) returns fewer characters near the end of the input, so a longer keyword simply
		// fails to match there.
		return s.Any(str => str.Equals(m_reader.Peek(str.Length), sc));
	}
	private bool IsNextAnyOf( params string[] s ) {
		return IsNextAnyOf(StringComparison.OrdinalIgnoreCase, s);
	}
	private bool ReadIfEqualTo( bool ignoreCase, params char[] chars ) {
		if ( IsNextAnyOf(ignoreCase, chars) ) {
			m_reader.Read();
			return true;
		}
		return false;
	}
	private bool ReadIfEqualTo( params char[] chars ) {
		return ReadIfEqualTo(true, chars);
	}
	/// <summary>
	/// Any stops at the first match, so at most one of the strings is consumed, tried in the order
	/// listed.
	/// </summary>
	private bool ReadIfEqualTo( StringComparison sc, params string[] strings ) {
		return strings.Any(s => {
			if ( IsNextAnyOf(sc, s) ) {
				for ( int i = 0; i < s.Length; i++ ) m_reader.Read();
				return true;
			}
			return false;
		});
	}
	private bool ReadIfEqualTo( params string[] strings ) {
		return ReadIfEqualTo(StringComparison.OrdinalIgnoreCase, strings);
	}
	/// <summary>
	/// Stops before the delimiter without consuming it, or at end of input; returns how many
	/// characters were appended.
	/// </summary>
	private int ReadToNext( int delim, StringBuilder token ) {
		int cInitLen = token.Length;
		while ( m_reader.Peek() != delim ) {
			int data = m_reader.Read();
			if ( data == -1 ) break;
			token.Append((char)data);
		}
		return token.Length - cInitLen;
	}
	/// <summary>
	/// Reads exactly cChars characters of any kind, returning false if the input ends first.
	/// </summary>
	private bool ReadString( ushort cChars, StringBuilder token ) {
		while ( cChars > 0 ) {
			int data = m_reader.Read();
			if ( data == -1 ) break;
			token.Append((char)data);
			--cChars;
		}

		return cChars == 0;
	}

	#endregion

	#region Dispose

	public void Dispose() {
		Dispose(true);
	}

	/// <summary>
	/// Releases the reader; parsing has already finished in the constructor, and Root holds no
	/// reference to the reader.
	/// </summary>
	protected virtual void Dispose( bool bIsDisposing ) {
		if ( !bIsDisposing )
			return;

		if ( m_reader != null ) {
			m_reader.Dispose();
			m_reader = null;
		}
		return;
	}

	#endregion

	#region LookAheadStringReader class

	/// <summary>
	/// A StringReader that can look several characters ahead. Peek(len) moves characters into a
	/// queue, and every read method drains that queue before touching the underlying string, so
	/// text still comes out in its original order.
	/// </summary>
	private class LookAheadStringReader : StringReader {

		private readonly Queue<char> m_buffer;

		public LookAheadStringReader( string s ) : base(s) {
			m_buffer = new Queue<char>(256);
		}


		public override int Peek() {
			if ( !m_buffer.Any() ) return base.Peek();
			return (Char)m_buffer.Peek();
		}

		public string Peek( int len ) {
			if ( len < 0 ) throw new ArgumentOutOfRangeException("len");
			if ( len == 0 ) return String.Empty;
			// A one-character peek goes through Peek() and buffers nothing.
			if ( len == 1 ) {
				var ch = Peek();
				if ( ch == -1 ) return String.Empty;
				return new String((Char)ch, 1);
			}

			while ( m_buffer.Count < len ) {
				int data = base.Read();
				if ( data == -1 ) break;
				m_buffer.Enqueue((char)data);
			}
			// Returns fewer than len characters when the input ends first.
			return new String(m_buffer.Take(len).ToArray());
		}

		public override int Read() {
			if ( !m_buffer.Any() ) return base.Read();
			return (Char)m_buffer.Dequeue();
		}

		public override int Read( char[] buffer, int index, int count ) {
			if ( buffer == null ) throw new ArgumentNullException("buffer");
			if ( index < 0 ) throw new ArgumentOutOfRangeException("index");
			if ( count < 0 ) throw new ArgumentOutOfRangeException("count");
			if ( (buffer.Length - index) < count ) throw new ArgumentException(MiscMessages.Generic_InvalidArrayRegionParameters);

			int ctRead = 0;
			// Queued look-ahead characters are copied first; the underlying reader then fills any
			// remaining count.
			while ( m_buffer.Any() && count > 0 ) {
				buffer[index++] = (Char)m_buffer.Dequeue();
				--count;
				++ctRead;
			}
			if ( ctRead == 0 || base.Peek() != -1 ) {
				if ( count > 0 ) ctRead += base.Read(buffer, index, count);
			}

			return ctRead;
		}

		public override int ReadBlock( char[] buffer, int index, int count ) {
			return Read(buffer, index, count);
		}

		public override string ReadLine() {
			throw new NotSupportedException();
		}

		public override string ReadToEnd() {
			// Buffered characters come first, then the rest of the string, and the queue is
			// emptied so they aren't returned again.
			string s = m_buffer.Aggregate(new StringBuilder(), ( sb, c ) => sb.Append(c)).Append(base.ReadToEnd()).ToString();
			m_buffer.Clear();
			return s;
		}

	}

	#endregion

}

}
