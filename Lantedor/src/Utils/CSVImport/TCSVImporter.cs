/*
 * Parses delimited text line by line on a background worker into rows of typed values, using
 * caller-supplied column descriptions. BeginParseCSVStream stores the reader and column list,
 * resets a manual-reset event and starts the private ParseCSVStream through a delegate's
 * asynchronous invoke. ParseCSVStream(reader, columns), CancelParse and Dispose block on that
 * event until the worker's finally block sets it. The worker first indexes the column descriptions
 * by column number, then splits each line on the delimiter, converts configured tokens with
 * ParseValue, and collects accepted rows and errors. Most result and status properties read fields
 * the worker writes and report null, -1 or false while a parse runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Lantedor.Utils.CSVImport
{
    /// <summary>
    /// Parses delimited text into typed rows.
    /// </summary>
    public class TCSVImporter : IDisposable
    {
        #region Fields
        /// <summary>
        /// Number format used by the Decimal, Long and ULong conversions in ParseValue; the
        /// parameterless constructor sets it to the current culture's format.
        /// </summary>
        private System.Globalization.NumberFormatInfo m_objFormat;
        private char m_chDelimiter;
        private List<CSVColumnInfo> m_lstInfo;
        private StringReader m_objReader;
        /// <summary>
        /// One more than the largest configured column number, set by ReadCSVColumnInfo; SplitLine
        /// rejects any line with fewer tokens than this.
        /// </summary>
        private int m_nMinColumnCount;
        /// <summary>
        /// Maps a column number to its CSVColumnInfo; cleared and refilled by ReadCSVColumnInfo at
        /// the start of every parse, then read for each token.
        /// </summary>
        private System.Collections.Hashtable m_dicColumn;
        private List<CSVException> m_lstException;
        private List<CSVRow> m_lstParsedResult;
        /// <summary>
        /// Written by the cancel methods, Dispose and BeginParseCSVStream, and read by the worker
        /// before each line, so setting it stops the loop at the next line boundary.
        /// </summary>
        private bool m_fCancelled;
        private bool m_fIsParsing;
        /// <summary>
        /// Signaled whenever no parse runs; reset when a parse starts and set as the last
        /// shared-state step in the worker's finally block.
        /// </summary>
        private System.Threading.ManualResetEvent m_eventFinished;
        private bool m_fDisposed;
        /// <summary>
        /// Outcome of the most recent parse, written in FireOnParsed before the event is set, so
        /// the synchronous ParseCSVStream can read it right after waiting.
        /// </summary>
        private bool m_fLastParsedResult;
        private int m_iStartAtLine;
        /// <summary>
        /// Only the first character of a line is compared with this, so a comment marker later in a
        /// line has no effect.
        /// </summary>
        private char m_cComment = '#';
        #endregion

        #region Constructors/Destructors

        //Allows for freeing of unmanaged resources
        ~TCSVImporter()
        {
            Dispose(false);
        }

        //Use Dispose to prevent Destructor from double freeing resources

        public void Dispose()
        {
            // Makes a second Dispose call do nothing, since the event is closed and set to null
            // after the first.
            if (m_fDisposed == false)
            {
                Dispose(true);	//release resources
                GC.SuppressFinalize(this);
            }
        }
        //dispose object
        private void Dispose(bool fDisposing)
        {
            // Raising the cancel flag makes a running worker stop before its next line, so the
            // wait below lasts at most for the line in progress plus the finally block.
            m_fDisposed = true;
            m_fCancelled = true;
            // The worker clears the parsing flag before it signals the event, so always wait for the signal
            m_eventFinished.WaitOne();
            m_eventFinished.Close();
            m_eventFinished = null;
        }
        public TCSVImporter()
        {
            m_objFormat = NumberFormatInfo.CurrentInfo;
            m_chDelimiter = ',';
            m_dicColumn = new System.Collections.Hashtable();
            m_fCancelled = false;
            m_fIsParsing = false;
            // Created signaled so that a wait made before any parse has started, such as in
            // Dispose, returns at once.
            m_eventFinished = new System.Threading.ManualResetEvent(true);
        }
        public TCSVImporter(char chDelimiter)
            : this()
        {
            m_chDelimiter = chDelimiter;
        }
        public TCSVImporter(char chDelimiter, NumberFormatInfo objFormat)
            : this(chDelimiter)
        {
            m_objFormat = objFormat;
        }

        #endregion

        #region Public Event Handlers

        public event VoidDelegate<int, CSVException> OnProgress;
        public event VoidDelegate<bool> OnParsed;

        #endregion

        #region Public Properties
        public NumberFormatInfo Format
        {
            get { return m_objFormat; }
            set { m_objFormat = value; }
        }
        public char Delimiter
        {
            get { return m_chDelimiter; }
            set { m_chDelimiter = value; }
        }
        public List<CSVRow> ParsedRows
        {
            // Null while a parse runs and before the first parse; after a cancelled parse it holds
            // the rows accepted before the cancel.
            get { return IsParsing ? null : m_lstParsedResult; }
        }
        public List<CSVException> Errors
        {
            get { return IsParsing ? null : m_lstException; }
        }
        public bool HasErrors
        {
            // Does not check IsParsing, so during a parse it reflects errors collected so far.
            get { return m_lstException != null && m_lstException.Count > 0; }
        }
        public bool IsParsing
        {
            get { return m_fIsParsing; }
        }
        public bool WasCancelled
        {
            // Reports false while parsing even if cancellation was requested; the flag is only
            // meaningful once the worker has finished.
            get { return IsParsing ? false : m_fCancelled; }
        }
        public int ParseCount
        {
            // A value of -1 signals that a parse is still running.
            get { return IsParsing ? -1 : m_lstParsedResult.Count; }
        }
        public int ErrorCount
        {
            get { return IsParsing ? -1 : m_lstException.Count; }
        }

        public int StartAtLine
        {
            get { return m_iStartAtLine; }
            set { m_iStartAtLine = value; }
        }

        /// <summary>
        /// These char at the begining of a row indicate a comment. The row is skipped during parsing. Can't be the delimiter.
        /// </summary>
        public char CommentChar
        {
            get { return m_cComment; }
            set { m_cComment = value; }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Begin asynchronously parse a CSV stream
        /// </summary>
        /// <param name="objStreamReader"></param>
        /// <param name="lstColumnInfo"></param>
        /// <returns></returns>
        public bool BeginParseCSVStream(StringReader objStreamReader, List<CSVColumnInfo> lstColumnInfo)
        {
            // Only one parse may run at a time; a second request returns false and leaves the
            // running parse untouched.
            if (IsParsing) { return false; }

            m_fIsParsing = true;
            m_fCancelled = false;
            // Reset before the worker starts so any WaitOne after this point returns only when
            // this parse's finally block has run.
            m_eventFinished.Reset();

            m_lstInfo = lstColumnInfo;
            m_objReader = objStreamReader;
            // Results from an earlier parse are dropped here; the worker creates fresh lists.
            m_lstParsedResult = null;
            m_lstException = null;

            VoidDelegate objAction = delegate() { ParseCSVStream(); };
            // The worker runs on a thread pool thread, so OnProgress and OnParsed are raised on
            // that thread, not on the caller's.
            objAction.BeginInvoke(null, null);
            return true;
        }

        /// <summary>
        /// Parse a CSV stream synchronously
        /// </summary>
        /// <param name="objStreamReader"></param>
        /// <param name="lstColumnInfo"></param>
        /// <returns></returns>
        public bool ParseCSVStream(StringReader objStreamReader, List<CSVColumnInfo> lstColumnInfo)
        {
            if (!BeginParseCSVStream(objStreamReader, lstColumnInfo)) { return false; }

            // Blocks until the worker's finally block sets the event; the return value is then the
            // success flag written by FireOnParsed.
            m_eventFinished.WaitOne();

            return m_fLastParsedResult;
        }

        /// <summary>
        /// Cancel an asynchronous parse operation
        /// </summary>
        public void BeginCancelParse()
        {
            if (IsParsing)
            {
                // Only sets the flag and returns; the worker finishes its current line and then
                // reports the parse as unsuccessful through OnParsed.
                m_fCancelled = true;
            }
        }

        /// <summary>
        /// Cancel a parsing operation and block until it is actually cancelled
        /// </summary>
        public void CancelParse()
        {
            if (IsParsing)
            {
                m_fCancelled = true;
                // Waits for the worker, so when this returns OnParsed has already been raised.
                m_eventFinished.WaitOne();
            }
        }

        #endregion

        #region Parsing Function

        private void ParseCSVStream()
        {
            int iRow = 0;
            bool fSucceed = true;
            try
            {
                // The error list is created before anything else can throw so the catch block
                // below can always append to it.
                m_lstException = new List<CSVException>();
                CSVException objException;

                // A failed column setup skips all line reading; its single error is added in the
                // else branch.
                fSucceed = ReadCSVColumnInfo(out objException);
                if (fSucceed)
                {
                    m_lstParsedResult = new List<CSVRow>();
                    // Peek returns -1 once the reader is exhausted, which ends the loop together
                    // with the cancel flag.
                    while (m_fCancelled == false &&
                        m_objReader.Peek() != -1)//until end of stream or until the cancel flag is set
                    {
                        string szLine = m_objReader.ReadLine();
                        // Counts every line read, including empty, comment and skipped ones, so
                        // row numbers in errors and data match line numbers in the text.
                        iRow++;
                        // Empty lines, comment lines and lines before StartAtLine are skipped
                        // silently, without an OnProgress call.
                        if (iRow >= m_iStartAtLine && szLine.Length > 0 && szLine[0] != m_cComment) // Not empty
                        {
                            string[] aszToken;
                            // A line with too few tokens is reported once and produces no row.
                            if ((aszToken = SplitLine(szLine, iRow, out objException)) == null)
                            {
                                m_lstException.Add(objException);
                                FireOnProgress(iRow, objException);
                            }
                            else
                            {
                                CSVRow objRow = new CSVRow();
                                bool fRowError = false;
                                // Token index i is looked up as a column number, so each Data
                                // entry sits at its token's position; for columns 0 and 2 and the
                                // line "a,b,c,d", the row holds four entries with b and d as
                                // CSVDataNull.
                                for (int i = 0; i < aszToken.Length; i++)
                                {
                                    if (m_dicColumn.ContainsKey(i))
                                    {
                                        CSVColumnInfo objInfo = (CSVColumnInfo)m_dicColumn[i];
                                        CSVData objData = ParseValue(objInfo, aszToken[i], iRow, out objException);
                                        if (objData == null)
                                        {
                                            // ParseValue returns null without an exception for
                                            // empty non-string values, so the missing error is
                                            // built here.
                                            if (objException == null)
                                                objException = new CSVException(ESVParseError.E_CSVPARSEERROR_INVALIDDATATYPE, iRow, objInfo.m_nColumnNumber);
                                            fRowError = true;
                                            m_lstException.Add(objException);
                                            FireOnProgress(iRow, objException);
                                        }
                                        // The null result is still added, but the row is dropped
                                        // below because fRowError is set.
                                        objRow.Data.Add(objData);
                                    }
                                    else
                                    {
                                        //don't save, not in user columninfo
                                        objRow.Data.Add(new CSVDataNull(i, iRow));
                                    }
                                }
                                // A row is kept only if every configured column converted; each
                                // failed column in a rejected row has its own error entry and
                                // progress call.
                                if (!fRowError)
                                {
                                    m_lstParsedResult.Add(objRow);
                                    FireOnProgress(iRow, null);
                                }
                            }
                        }
                    }
                }
                else
                {
                    m_lstException.Add(objException);
                }
            }
            catch (Exception objException)
            {

                // Row and column -1 mark a failure not tied to a particular line, such as an
                // exception from the reader or the column list.
                m_lstException.Add(new CSVException(ESVParseError.E_CSVPARSEERROR_EXCEPTION, -1, -1, objException));
                fSucceed = false;
            }
            finally
            {
                m_fIsParsing = false;
                // Success needs a valid column setup and no cancellation; rows collected before a
                // cancel remain available through ParsedRows.
                FireOnParsed(fSucceed && m_fCancelled == false);	// Tell the subscriber everything is done
                m_eventFinished.Set();					        // Set this last, so Cancel would wait the Last FireOnParsed is called
                // References to the caller's reader and column list are released only after
                // waiters have been signaled.
                m_objReader = null;
                m_lstInfo = null;
            }
        }

        /// <summary>
        /// Read CSV Column Info based on user inputs (CSVColumnInfo)
        /// </summary>
        private bool ReadCSVColumnInfo(out CSVException objError)
        {
            objError = null;
            // The map is rebuilt for every parse, so column descriptions from an earlier parse
            // never leak into this one.
            m_dicColumn.Clear();

            // An empty column list fails with NOINPUT before any line is read.
            if (m_lstInfo.Count == 0)
            {
                objError = new CSVException(ESVParseError.E_CSVPARSEERROR_NOINPUT, -1, -1);
                return false;
            }

            int iMinColumn = 0;
            //Fill dictionary of tyep column based on m_lstInfo
            for (int i = 0; i < m_lstInfo.Count; ++i)
            {
                CSVColumnInfo csvInfo = m_lstInfo[i];

                // A repeated column number fails the whole setup with COLUMNNOTUNIQUE; the first
                // occurrence stays in the map but no lines are read.
                if (m_dicColumn.ContainsKey(csvInfo.m_nColumnNumber) == false)
                {
                    //Create a hashtable with key to access column information directly
                    m_dicColumn.Add(csvInfo.m_nColumnNumber, csvInfo);

                    if (iMinColumn < csvInfo.m_nColumnNumber)
                        iMinColumn = csvInfo.m_nColumnNumber;
                }
                else
                {
                    objError = new CSVException(ESVParseError.E_CSVPARSEERROR_COLUMNNOTUNIQUE, -1, csvInfo.m_nColumnNumber);
                    return false;
                }
            }

            // For configured columns 0, 2 and 5, the largest number is 5, so the count is 6 and a
            // line with five tokens is rejected.
            m_nMinColumnCount = iMinColumn + 1;

            //end method with success
            return true;
        }

        /// <summary>
        /// Split the input string (each line of file) based on the delimiter
        /// Return a string array of value per line, check that the count of
        /// of value is valid based on user input minimum count of parameter value per line for each column
        /// </summary>
        private string[] SplitLine(string szLine, int nRow, out CSVException objError)
        {
            objError = null;

            // Splits at every occurrence of the delimiter with no quote or escape handling, so a
            // delimiter inside quotes still splits the field; tokens beyond the configured columns
            // are kept.
            string[] aszToken = szLine.Split(m_chDelimiter);

            if (aszToken.Length < m_nMinColumnCount)
            {
                objError = new CSVException(ESVParseError.E_CSVPARSEERROR_NOTENOUGHCOLUMN, nRow, -1);
                return null;
            }

            return aszToken;
        }

        /// <summary>
        /// ParseValue is used to assign a type to data indicated by the user when calling the BeginCSVParse function
        /// When a type is set for a column other than string, an empty exception could arised and indicate
        /// as a conversion error case
        /// </summary>
        private CSVData ParseValue(CSVColumnInfo csvInfo, string szValue, int nRow, out CSVException objException)
        {
            objException = null;
            CSVData objData;
            try
            {
                switch (csvInfo.m_eType)
                {
                    case CSVType.Bool:
                        {
                            // Empty text returns null with no exception; the caller turns that
                            // into an INVALIDDATATYPE error for this row and column.
                            if (szValue.Length == 0)
                            {
                                return null;
                            }
                            string tmp = szValue.Trim();
                            // The trimmed, lower-cased text is matched against the accepted
                            // spellings; any other text goes to Boolean.Parse on the untrimmed
                            // value, and its exception is caught below.
                            switch (tmp.ToLower())
                            {
                                case "1":
                                case "true":
                                case "yes":
                                    {
                                        objData = new CSVDataBool(csvInfo.m_nColumnNumber, nRow, true);
                                        break;
                                    }
                                case "0":
                                case "false":
                                case "no":
                                    {
                                        objData = new CSVDataBool(csvInfo.m_nColumnNumber, nRow, false);
                                        break;
                                    }
                                default:
                                    {
                                        objData = new CSVDataBool(csvInfo.m_nColumnNumber, nRow, System.Boolean.Parse(szValue));
                                        break;
                                    }
                            }
                            break;
                        }
                    case CSVType.Date:
                        {
                            if (szValue.Length == 0)
                            {
                                return null;
                            }
                            // Requires at least ten characters with dashes at positions 4 and 7;
                            // in YYYY-MM-DD the year comes from characters 0-3, month from 5-6 and
                            // day from 8-9, and anything after position 9 is ignored.
                            if (szValue.Length < 10 || (szValue[4].Equals('-') == false || szValue[7].Equals('-') == false))
                                throw new FormatException("Date format must conform to ISO 8601 standard (YYY-MM-DD)");
                            // Non-digit parts or an out-of-range month or day throw here; they are
                            // rewrapped as FormatException and the outer catch turns that into a
                            // CSVException.
                            try
                            {
                                int iYear = int.Parse(szValue.Substring(0, 4));
                                int iMonth = int.Parse(szValue.Substring(5, 2));
                                int iDay = int.Parse(szValue.Substring(8, 2));
                                objData = new CSVDataDate(csvInfo.m_nColumnNumber, nRow, new DateTime(iYear, iMonth, iDay));
                            }
                            catch (Exception ex)
                            {
                                throw new FormatException("Date format must conform to ISO 8601 standard (YYY-MM-DD)", ex);
                            }
                            break;
                        }
                    case CSVType.Decimal:
                        {
                            if (szValue.Length == 0)
                            {
                                return null;
                            }
                            // Decimal.Parse with only a provider uses the Number style, so the
                            // Format's decimal and group separators decide what text is accepted.
                            objData = new CSVDataDecimal(csvInfo.m_nColumnNumber, nRow, System.Decimal.Parse(szValue, Format));
                            break;
                        }
                    case CSVType.Long:
                        {
                            if (szValue.Length == 0)
                            {
                                return null;
                            }
                            // AllowDecimalPoint is not among the styles, so text like "1.5" is
                            // rejected, while group separators from Format are accepted.
                            objData = new CSVDataLong(csvInfo.m_nColumnNumber, nRow, System.Int64.Parse(szValue,
                                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                                | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands,
                                Format));
                            break;
                        }
                    case CSVType.ULong:
                        {
                            if (szValue.Length == 0)
                            {
                                return null;
                            }
                            // A leading sign is accepted by the styles, but a negative nonzero
                            // value overflows UInt64 and is caught as invalid data.
                            objData = new CSVDataULong(csvInfo.m_nColumnNumber, nRow, System.UInt64.Parse(szValue, NumberStyles.AllowLeadingWhite
                                | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, Format));
                            break;
                        }
                    case CSVType.Char:
                        {
                            if (szValue.Length == 0)
                            {
                                return null;
                            }
                            // Char.Parse accepts exactly one character, so longer text, including
                            // surrounding spaces, throws and is reported.
                            objData = new CSVDataChar(csvInfo.m_nColumnNumber, nRow, System.Char.Parse(szValue));
                            break;
                        }
                    case CSVType.String:
                        {
                            // Strings never fail; an empty token is kept as an empty string
                            // instead of returning null.
                            objData = new CSVDataString(csvInfo.m_nColumnNumber, nRow, szValue);
                            break;
                        }
                    default:
                        // An unrecognised type throws here and is reported through the catch below
                        // like any conversion error.
                        throw new NotSupportedException();
                }
            }
            catch (Exception ex)
            {
                // Every conversion exception becomes an INVALIDDATATYPE error carrying the
                // original exception, and null tells the caller the value failed.
                objException = new CSVException(ESVParseError.E_CSVPARSEERROR_INVALIDDATATYPE, nRow, csvInfo.m_nColumnNumber, ex);
                return null;
            }
            return objData;
        }

        private void FireOnProgress(int iRow, CSVException objError)
        {
            // Handlers run on the worker thread, once per rejected line or value and once per
            // accepted row with a null error.
            if (OnProgress != null)
            {
                OnProgress(iRow, objError);
            }
        }
        private void FireOnParsed(bool fSuccess)
        {
            // Stored before handlers run so that a waiter released by the event afterwards sees
            // this outcome.
            this.m_fLastParsedResult = fSuccess;
            if (OnParsed != null)
            {
                OnParsed(fSuccess);
            }
        }
        #endregion

        #region Nested Classes

        /// <summary>
        /// m_nColumnNumber is matched against the zero-based token index produced by SplitLine, and
        /// m_eType chooses the conversion in ParseValue.
        /// </summary>
        public class CSVColumnInfo
        {
            public CSVType m_eType;
            public int m_nColumnNumber;
        }

        /// <summary>
        /// The message is always empty; the failure is described by Error, Row and Column, with -1
        /// where no row or column applies.
        /// </summary>
        public class CSVException : Exception
        {

            #region Constructors
            /// <summary>
            /// Public constructor for CSV Exception object
            /// </summary>
            /// <param name="eError"></param>
            /// <param name="nRow"></param>
            /// <param name="nCol"></param>
            public CSVException(ESVParseError eError, int nRow, int nCol)
                : base("")
            {
                m_nRow = nRow;
                m_nCol = nCol;
                m_eError = eError;
            }
            /// <summary>
            /// Public constructor for CSV Exception object, with inner exception
            /// </summary>
            /// <param name="eError"></param>
            /// <param name="nRow"></param>
            /// <param name="nCol"></param>
            /// <param name="exInner"></param>
            public CSVException(ESVParseError eError, int nRow, int nCol, Exception exInner)
                : base("", exInner)
            {
                m_nRow = nRow;
                m_nCol = nCol;
                m_eError = eError;
            }
            #endregion

            #region Field
            private int m_nRow;
            private int m_nCol;
            private ESVParseError m_eError;
            #endregion

            #region Property
            public int Row
            {
                get { return m_nRow; }
            }

            public int Column
            {
                get { return m_nCol; }
            }

            public ESVParseError Error
            {
                get { return m_eError; }
            }
            #endregion
        }

        /// <summary>
        /// Base class of a parsed CSV value, with its column and row.
        /// </summary>
        public abstract class CSVData
        {
            #region Field
            private int m_iColumn;
            private int m_iRow;
            #endregion

            #region Virtual Public Methods
            /// <summary>
            /// Each derived type overrides exactly one of these checks to return true, so callers
            /// can test the kind of value before casting to read Value.
            /// </summary>
            public virtual bool IsLong()
            {
                return false;
            }
            public virtual bool IsULong()
            {
                return false;
            }
            public virtual bool IsBool()
            {
                return false;
            }
            public virtual bool IsChar()
            {
                return false;
            }
            public virtual bool IsString()
            {
                return false;
            }
            public virtual bool IsDecimal()
            {
                return false;
            }
            public virtual bool IsNull()
            {
                return false;
            }
            public virtual bool IsDateTime()
            {
                return false;
            }
            #endregion

            #region Properties
            public int Column
            {
                get { return this.m_iColumn; }
                set { this.m_iColumn = value; }
            }
            public int Row
            {
                get { return m_iRow; }
                set { this.m_iRow = value; }
            }
            #endregion

            /// <summary>
            /// This method will be used to build the derive class
            /// </summary>
            public CSVData(int iColumn, int iRow)
            {
                m_iColumn = iColumn;
                m_iRow = iRow;
            }
        }
        public class CSVDataBool : CSVData
        {
            #region Overrides from CSVData
            public override bool IsBool()
            {
                return true;
            }
            #endregion

            #region Non override
            private bool m_bValue;
            public bool Value
            {
                get { return m_bValue; }
                set { this.m_bValue = value; }
            }
            #endregion

            public CSVDataBool(int iColumn, int iRow, bool bValue)
                : base(iColumn, iRow)
            {
                m_bValue = bValue;
            }
        }
        public class CSVDataDate : CSVData
        {
            #region Overrides from CSVData
            public override bool IsDateTime()
            {
                return true;
            }
            #endregion

            #region Non override
            private DateTime m_Value;
            public DateTime Value
            {
                get { return m_Value; }
                set { m_Value = value; }
            }
            #endregion

            public CSVDataDate(int iColumn, int iRow, DateTime value)
                : base(iColumn, iRow)
            {
                m_Value = value;
            }
        }
        public class CSVDataNull : CSVData
        {
            #region Implementation
            public override bool IsNull()
            {
                return true;
            }
            #endregion

            #region Non override
            /// <summary>
            /// Always returns null and the setter discards its input; these entries mark tokens
            /// that have no column description.
            /// </summary>
            public object Value
            {
                get { return null; }
                set { }
            }
            #endregion

            public CSVDataNull(int iColumn, int iRow)
                : base(iColumn, iRow)
            {
            }
        }
        public class CSVDataLong : CSVData
        {
            #region Implementation
            public override bool IsLong()
            {
                return true;
            }
            #endregion

            #region Non override
            private Int64 m_lValue;
            public System.Int64 Value
            {
                get { return m_lValue; }
                set { this.m_lValue = value; }
            }
            #endregion

            public CSVDataLong(int iColumn, int iRow, Int64 lValue)
                : base(iColumn, iRow)
            {
                m_lValue = lValue;
            }
        }
        public class CSVDataULong : CSVData
        {
            #region Init
            public override bool IsULong()
            {
                return true;
            }
            #endregion

            #region Non override
            private UInt64 m_ulValue;
            public System.UInt64 Value
            {
                get { return m_ulValue; }
                set { this.m_ulValue = value; }
            }
            #endregion

            public CSVDataULong(int iColumn, int iRow, UInt64 ulValue)
                : base(iColumn, iRow)
            {
                m_ulValue = ulValue;
            }
        }
        public class CSVDataChar : CSVData
        {
            #region Overrides from CSVData
            public override bool IsChar()
            {
                return true;
            }
            #endregion

            #region Non override
            private char m_chValue;
            public char Value
            {
                get { return m_chValue; }
                set { this.m_chValue = value; }
            }
            #endregion

            public CSVDataChar(int iColumn, int iRow, char chValue)
                : base(iColumn, iRow)
            {
                m_chValue = chValue;
            }
        }
        public class CSVDataString : CSVData
        {
            #region Init
            public override bool IsString()
            {
                return true;
            }
            #endregion

            #region Non override
            private string m_szValue;
            public string Value
            {
                get { return m_szValue; }
                set { this.m_szValue = value; }
            }
            #endregion

            public CSVDataString(int iColumn, int iRow, string szValue)
                : base(iColumn, iRow)
            {
                m_szValue = szValue;
            }
        }
        public class CSVDataDecimal : CSVData
        {
            #region Init
            public override bool IsDecimal()
            {
                return true;
            }
            #endregion

            #region Non override
            private decimal m_dValue;
            public Decimal Value
            {
                get { return m_dValue; }
                set { this.m_dValue = value; }
            }
            #endregion

            public CSVDataDecimal(int iColumn, int iRow, decimal dValue)
                : base(iColumn, iRow)
            {
                m_dValue = dValue;
            }
        }

        /// <summary>
        /// Data holds one entry per token, in the order the tokens appeared on the line.
        /// </summary>
        public class CSVRow
        {
            private List<CSVData> m_lstData;
            public List<CSVData> Data
            {
                get { return m_lstData; }
            }
            public CSVRow()
            {
                m_lstData = new List<CSVData>();
            }
        }

        #endregion

        #region Enumeration

        /// <summary>
        /// Chooses which conversion ParseValue applies to a column's token.
        /// </summary>
        public enum CSVType
        {
            Bool,
            Char,
            Decimal,
            Long,
            ULong,
            String,
            Date
        }

        /// <summary>
        /// Codes stored in CSVException.Error to tell setup, line, value and exception failures
        /// apart.
        /// </summary>
        public enum ESVParseError
        {
            E_CSVPARSEERROR_SUCCESS,
            E_CSVPARSEERROR_NOINPUT,
            E_CSVPARSEERROR_COLUMNNOTUNIQUE,
            E_CSVPARSEERROR_EXCEPTION,
            E_CSVPARSEERROR_INVALIDDATATYPE,
            E_CSVPARSEERROR_NOTENOUGHCOLUMN
        }

        #endregion

    }
}
