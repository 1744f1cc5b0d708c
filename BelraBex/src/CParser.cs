/*
 * Evaluates an arithmetic expression held in Line by recursive descent. GetNextToken reads
 * characters through the shared cursor m_index and yields number, punctuation or identifier
 * tokens, resolving identifiers through the dictionary filled by InitTokens and AddToken.
 * Expression, Term and Factor consume these tokens through the one-token lookahead NextToken. Any
 * stage can set bError and _error; Analyze clears the flag and reports the result. In Parse mode
 * functions and observables yield 1, so only structure is checked, while Calculate mode reads
 * observables at Point's time; FastAnalyze instead records each token's start and length for
 * enumeration.
 */
using System;using System.Collections.Generic;using System.Text;using CToken=BelraBex.CToken;namespace BelraBex{public class CParser{public struct TokenInfo{public int start;public int length;public CToken token;}public class CFunctions{public CFunctions(){}public static string COS="COS";public static string SIN="SIN";public static string SQRT="SQRT";public static string LOG="LOG";public static string EXP="EXP";public static string LOG10="LOG10";public static string POW="POW";public static string ABS="ABS";}public enum eMode{Parse,Calculate}CToken NextToken;Dictionary<string, CToken> _tokenDictionary;public System.Collections.Generic.IEnumerator<TokenInfo> GetEnumerator(){foreach(var tok in tokenList)yield return tok;}public static string[] FuncTable=new string[]{CFunctions.COS,CFunctions.SIN,CFunctions.SQRT,CFunctions.LOG,CFunctions.EXP,CFunctions.LOG10,CFunctions.ABS};public static string[] Func2Table=new string[]{CFunctions.POW};private LabDataPoint _point;public LabDataPoint Point{get{return _point;}set{_point=value;}}eMode _mode;public eMode Mode{get{return _mode;}set{_mode=value;}}public string Error{get{return _error;}}public CParser(){_tokenDictionary=new Dictionary<string, CToken>();InitTokens();}List<TokenInfo> tokenList=new List<TokenInfo>();private int m_index=-1;public void FastAnalyze(){m_index=-1;tokenList.Clear();NextToken=GetNextToken();int start=0;while(NextToken!=null){TokenInfo tokInfo=new TokenInfo();tokInfo.start=start;tokInfo.length=m_index+1-start;tokInfo.token=NextToken;start=m_index+1;NextToken=GetNextToken();tokenList.Add(tokInfo);}}

/// <summary>
/// Returns true unless an error was flagged. The loop restarts Expression at any leftover token and
/// value keeps the last result, so "2 3" gives 3, and an empty Line gives 0 and true.
/// </summary>
public bool Analyze(out double value)
{
	value=0;
	try{   
		
		
		bError= false;  //clear previous error flag
		value=0;
		// With the cursor at -1, the first GetNextCh reads index 0.
		m_index=-1;

		NextToken=GetNextToken();
		while(!bError && NextToken!=null){
		value=Expression();
		
		}
}
		catch(Exception e)
		{
			// Any exception thrown while tokenizing or evaluating becomes the Error message
			// instead of propagating.
			_error=e.Message;
			bError=true;
		}


		return !bError;

}


		/// <summary>
		/// Adds and subtracts terms left to right, so "8-3-2" gives 5 and then 3. It stops at the
		/// first token other than '+' or '-' and leaves it in NextToken, such as the ')' or ','
		/// that Factor then matches.
		/// </summary>
		double Expression()
		{
			// << Expr >> -> [-] << Term >> | << Term >> + << Expr >>  -  << Expr >>
		
			double value=Term();

			
			while(true)
			{
				if(NextToken==null)	
					break;
				switch(NextToken.Name){
					case "+":
						if(!Match(NextToken))
							break;
						
						value = value + Term();
						break;
					case "-":
						if(!Match(NextToken)){
							_error="syntax error";
							bError=true;
							break;
						}
						value = value - Term();
						break;
					default:return value;


				}
			}

			return value;
		}

		/// <summary>
		/// Advances the lookahead only when the names agree; callers pass NextToken itself to
		/// consume it, so NextToken must not be null.
		/// </summary>
		private bool Match(CToken tok)
		{
			if(NextToken.Name.CompareTo(tok.Name)==0){
				NextToken=GetNextToken();
				return true;
			}
			else
				return false;
		}
		
		/// <summary>
		/// Requires a specific token such as '(', ')' or ','. At end of input or on a mismatch it
		/// flags an error without advancing, and Term and Factor then unwind because they check
		/// bError.
		/// </summary>
		private void Match(string name)
		{
			if(NextToken==null){
				_error="syntax error (cannot match)";
				bError=true;
				return ;
			}
			if(NextToken.Name.CompareTo(name)==0){
				NextToken=GetNextToken();
				return ;
			}
			else{
				_error="syntax error (cannot match)";
				bError=true;				
				return ;
			}
		}

		/// <summary>
		/// Multiplies and divides left to right, so "12/3/2" gives 4 and then 2. Division is on
		/// doubles, so dividing by zero yields infinity or NaN instead of throwing.
		/// </summary>
		double Term()
		{
			// << Term >> -> << Factor >> * << Term>> | << Factor >> / << Term>>
			double value=Factor();

			
			while(true)
			{
		
				if(NextToken==null || bError)	
					return value;
				switch(NextToken.Name){
					case "*":
						if(Match(NextToken))
							value = value * Factor();
						else
							throw new Exception("Syntax error");
						break;
					case "/":
						if(Match(NextToken))
						value = value / Factor();
						else
							throw new Exception("Syntax error");
						break;

					default:
						return value;
				}
			}
		}

	

		/// <summary>
		/// Branches are tried in order. Unary '-' negates only the next factor, so "-2*3" is (-2)*3
		/// = -6, while unary '+' parses a whole Expression, so "+1-2" returns -1 from here.
		/// </summary>
		double Factor()
		{
			// << Factor >> -> ( << Expr >> ) | << Number >>
			double value=0;
			if(bError)
				return 0;
			// Input ended where an operand was expected, as in "2+".
			if(NextToken==null){
				bError=true;
				_error="syntax error in factor";
				return 0;
			}


			if(NextToken is CNumberToken)
			{
				CNumberToken tok=(CNumberToken)NextToken;
				Match(NextToken);
				return tok.Number;
			}else if(NextToken.Name=="(")
			{
				Match("(");
				value=Expression();
				Match(")");
			
			}else if(NextToken is CNumberToken)
			{
				CNumberToken tok=(CNumberToken)NextToken;
				value=tok.Number;
				Match(tok.Name);
			}else if(NextToken is CFunctionToken)
			{
				// A one-argument function needs '(' and ')' around a full expression; in Calculate
				// mode "SQRT(16)" gives 4.
				CFunctionToken tok=(CFunctionToken)NextToken;
				Match(NextToken);
				Match("(");
				value=tok.Calc(Expression());
				Match(")");
			}else if(NextToken is CFunction2Token)
			{
				// The two arguments are split at ',' because Expression stops at any token that is
				// not '+' or '-'; "POW(2,3)" gives 8.
				CFunction2Token tok=(CFunction2Token)NextToken;
				double arg1,arg2;
				Match(NextToken);
				Match("(");
				arg1=Expression();
				Match(",");
				
				arg2=Expression();
				Match(")");
				return tok.Calc(arg1,arg2);
			}else if(NextToken is CObservableToken)
			{
				CObservableToken tok=(CObservableToken)NextToken;
				Match(NextToken);
				// Parse mode returns 1 without touching Point, so Point is needed only in
				// Calculate mode. There the step's observable is read at Point.Time in
				// microseconds and converted to the default units of its type; if the parent
				// action is not an IStep, value stays 0.
				if(Mode==eMode.Parse)
					return 1;
				if(tok.Info.ParentAction!=null && tok.Info.ParentAction is IStep){

					value=((IStep)tok.Info.ParentAction).GetObservable(null, tok.Info, new TimeObservable(Point.Time,TimeUnits.usec), -1 ).getValue(LabUnitsManager.GetDefaultUnits(tok.Info.Type));
				}
			}
			else if(NextToken.Name=="-")
			{
				Match("-");
				
				value=-Factor();
			}
			else if(NextToken.Name=="+")
			{
				Match("+");
				value=Expression();
			}
			else{
				// Any other token where an operand is expected, such as ')' or '*', is a syntax
				// error.
				_error="syntax error in factor";
				bError=true;
			}
			return value;
		}



		/// <summary>
		/// The dictionary uses the default case-sensitive comparison, so an identifier must match a
		/// registered name exactly.
		/// </summary>
		private void InitTokens()
		{
			AddToken(new CFunctionToken(CFunctions.COS,new FuncDelegate(funcCos)));
			AddToken(new CFunctionToken(CFunctions.SIN,new FuncDelegate(funcSin)));
			AddToken(new CFunctionToken(CFunctions.LOG,new FuncDelegate(funcLog)));
			AddToken(new CFunctionToken(CFunctions.SQRT,new FuncDelegate(funcSqrt)));
			AddToken(new CFunctionToken(CFunctions.EXP,new FuncDelegate(funcExp)));
			AddToken(new CFunctionToken(CFunctions.LOG10,new FuncDelegate(funcLog10)));
			AddToken(new CFunction2Token(CFunctions.POW,new Func2Delegate(funcPow)));
			AddToken(new CFunctionToken(CFunctions.ABS,new FuncDelegate(funcAbs)));
			
	
		}

		/// <summary>
		/// Dictionary.Add throws on a name that is already registered.
		/// </summary>
		public void AddToken(CToken token)
		{
			_tokenDictionary.Add(token.Name,token);
		}

		/// <summary>
		/// In Parse mode every built-in function returns 1 whatever its argument, as observables
		/// do, so a syntax check computes nothing.
		/// </summary>
		private double funcCos(double x)
		{
			if(Mode==eMode.Parse)
				return 1;
			return Math.Cos(x);
		}

		private double funcSin(double x)
		{
			if(Mode==eMode.Parse)
				return 1;
			return Math.Sin(x);
		}
		/// <summary>
		/// Math.Log returns negative infinity for 0 and NaN for negative input, without throwing.
		/// </summary>
		private double funcLog(double x)
		{
			if(Mode==eMode.Parse)
				return 1;
			return Math.Log(x);
		}

		private double funcSqrt(double x)
		{
			if(Mode==eMode.Parse)
				return 1;
			return Math.Sqrt(x);
		}

		private double funcExp(double x)
		{
			if(Mode==eMode.Parse)
				return 1;
			return Math.Exp(x);
		}

		private double funcLog10(double x)
		{
			if(Mode==eMode.Parse)
				return 1;
			return Math.Log10(x);
		}

		private double funcPow(double x,double y)
		{
			if(Mode==eMode.Parse)
				return 1;
			return Math.Pow(x,y);
		}

		private double funcAbs(double x)
		{
			if(Mode==eMode.Parse)
				return 1;
			return Math.Abs(x);
		}




		/// <summary>
		/// Skips spaces and tabs and then builds one token. It returns null at end of input, or
		/// with bError set on failure. Identifiers start with a letter and continue with letters,
		/// digits or '_'.
		/// </summary>
		CToken GetNextToken()
		{

			char ch;
			CToken ret=null;
			do{
				if(m_index>=_Line.Length-1)
					return null;
				ch=GetNextCh();

			}while(ch==' ' || ch=='\t');

			
			if(char.IsLetter(ch)){
				string identifier=string.Empty;
				while(char.IsLetter(ch)||char.IsDigit(ch)||ch=='_')
				{
					identifier=identifier+ch.ToString();
				
					if(m_index>=_Line.Length-1){
						m_index++;
						break;
					}
					ch=GetNextCh();

				}
				// The loop reads one character past the identifier, or steps past the end, so
				// stepping back leaves m_index on its last character for the next call.
				m_index--;

				if(!LookInTable(identifier,out ret))
				{
					_error="there is no such observable "+
						" or function "+identifier;
					bError=true;
					return null;
				}
				
				return ret;
			}
			else 	if(char.IsDigit(ch))
			{
				double d;
				if(!GetNumber(out d))
				{
					bError=true;
					return null;

				}
				// The token name joins the value and a running counter with '_', so repeated
				// values still get distinct names.
				numIndex++;
				return new CNumberToken(d.ToString()+"_"+numIndex.ToString(),d);
			}
			else if(char.IsPunctuation(ch) || char.IsSymbol(ch))
			{
				// Characters that are neither punctuation nor symbols return null, which callers
				// treat as end of input.
				return new CPunctuationToken(ch.ToString(),ch);

			}else
				return null;
			

		}

		/// <summary>
		/// Collects digits, '.', an exponent and the exponent's sign, then steps back onto the last
		/// digit read. The text is parsed as a double in invariant culture, so "1.5e3" gives 1500.
		/// </summary>
		bool GetNumber(out double Number)
		{
			Number=0;
			string S=string.Empty;

			char ch;
			// sym is set at an exponent marker and cleared by the next digit; while it is set,
			// another marker or a '.' is an error.
			bool sym=false;
			bool S2=true;
			int i=0;
			// The first digit was already consumed by GetNextToken.
			ch=GetCurrentCh();
			do
			{
				i++;
				S=S+ch;
				if(m_index>=_Line.Length-1){
					m_index++;
					break;
				}
				ch=GetNextCh();
				if(char.IsDigit(ch)){
					sym=false;
					continue;
				}
				else
					switch(ch)
				{
						
						case 'E':
						case (char)'e':
		if(sym==true){
							_error="syntax error in the number ";
							bError=true;
							return false;
		}
			
						sym=true;
						if(m_index>=_Line.Length-1){
								_error="syntax error in the number ";
							bError=true;
							return false;
						}
						ch=GetNextCh();
						// The marker must be followed by a digit or a sign, so a trailing "3e" and
						// "3ex" both fail. Stepping back makes the loop append the marker itself.
						if(char.IsDigit(ch)||ch=='+' || ch=='-'){
							ch=GetPrevCh();
							
							break;

						}else{
							_error="syntax error in the number ";
							bError=true;
							return false;
						}
			
					case '.':
						if(sym==true){
							_error="syntax error in the number ";
							bError=true;
							return false;
						}
						
						continue;

					// A sign belongs to the number only right after the exponent marker, so "1e-3"
					// gives 0.001. In "5-2" the '-' ends the number and is left for the parser.
					case '+':
					case '-':
							if(sym==false){
								S2=false;
								continue;
							}
						
							continue;
					case ',':
					default:
						S2=false;
						break;
				}

			}while(S2==true);
			// The character that ended the loop is not part of the number; stepping back leaves
			// m_index on the last digit, so "12+3" parses 12 with m_index on '2'.
			GetPrevCh();

			try{
				// double.Parse also rejects multiple dots, such as "1.2.3", with an exception whose
				// message becomes the error.
				Number=double.Parse(S,System.Globalization.CultureInfo.InvariantCulture);
				return true;
			}
			catch(Exception ex)
			{
				_error=ex.Message;
				bError=true;
				return false;
			}
		}


		bool LookInTable(string strIn,out CToken token) 
		{
	
			if(!_tokenDictionary.ContainsKey(strIn))
			{
				token=null;
				return false;

			}
			else{
				token=_tokenDictionary[strIn];
				return true;
			}
		}

		/// <summary>
		/// m_index holds the index of the last character consumed, so it is incremented before
		/// reading.
		/// </summary>
		char GetNextCh()
		{
			return _Line[++m_index];

		}

		char GetCurrentCh()
		{
			return _Line[m_index];
		}

		char GetPrevCh()
		{
			return _Line[--m_index];
		}

		/// <summary>
		/// Shared flag set by the tokenizer and the parser; every stage checks it to unwind, and
		/// Analyze clears it.
		/// </summary>
		bool bError;
		/// <summary>
		/// Analyze resets bError but not this text, so Error is meaningful only after Analyze
		/// returns false.
		/// </summary>
		string _error=string.Empty;
		/// <summary>
		/// Write-only; it must be set before Analyze or FastAnalyze, whose cursor indexes into it.
		/// </summary>
		public string Line{set{_Line=value;}}
		string _Line=string.Empty;
		
		/// <summary>
		/// Never reset, so the count continues across calls.
		/// </summary>
		int numIndex;
}
}
