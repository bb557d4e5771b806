/*
 * Turns script text into a tree of instruction sections in two passes: line endings are
 * normalized, the text is scanned into a flat list of classified spans (strings, keywords,
 * variables, argument names and separators, numbers, functions, comments, braces), and that list
 * is then walked by recursive descent. ParseSection drives the walk: at each position it tries
 * variable creation, assignment, function call, comment and nested section, in that order. Each of
 * these returns false without moving the shared span index when the current span is not its
 * leading token, and throws ParserException when it is but what follows is malformed. One id
 * counter, passed by ref, numbers the root, sections and instructions in creation order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Section;
using QualaZo.Tools.Cuistot.Common.Extensions;
using QualaZo.Tools.Cuistot.Common.Helpers;
using QualaZo.Tools.Cuistot.Domain.Enumerations;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Services
{
    /// <summary>
    /// Holds no per-parse state of its own: the span list, span index and id counter are locals of
    /// each ParseFromText call, handed between the helpers by ref.
    /// </summary>
    public class PackageRecipeParserService : IPackageRecipeParserService
    {
        /// <summary>
        /// Creates every instruction and every non-root section; its exceptions are turned into
        /// ParserException carrying the script line number and line text.
        /// </summary>
        private readonly IInstructionBuilder m_instructionBuilder;

        public PackageRecipeParserService(IInstructionBuilder instructionBuilder)
        {
            m_instructionBuilder = instructionBuilder;
        }

        /// <summary>
        /// Parse a raw Cooking Script Language instruction list to a serializable instructions
        /// </summary>
        /// <param name="cslRawText">The instruction raw text to parse</param>
        /// <returns>The instructions section</returns>
        public IInstructionSection ParseFromText(string cslRawText)
        {
            // Null and empty text are rejected here; whitespace-only text passes this check,
            // produces no spans, and then fails with "Empty file".
            if (string.IsNullOrEmpty(cslRawText))
            {
                throw new ArgumentException("Cannot parse an empty instruction", nameof(cslRawText));
            }

            // Normalization must happen first: spans are positions into normalizedText, and every
            // later step (substrings, line numbers, splitting on '\n') reads that same string, so
            // the raw text must not be passed on.
            var normalizedText = NormalizeText(cslRawText);
            var classified = GetSpansFromText(normalizedText);

            return ParseFromClassification(normalizedText, classified);
        }

        /// <summary>
        /// Returns true if a comment was processed, useful to parse multiple comments
        /// </summary>
        private static bool ParseComment(string normalizedText, IReadOnlyList<ClassifiedSpan> classified,
            ref int classifiedIndex, ref IInstructionSection parentSection)
        {
            // Comments only consume their span; no instruction is emitted, so the id counter does
            // not move.
            if (classifiedIndex >= classified.Count)
            {
                return false;
            }

            if (classified[classifiedIndex].ClassifiedAs != RecipeClassification.Comment)
            {
                return false;
            }

            classifiedIndex++;

            return true;
        }

        private void CreateInstruction(
            ref IInstructionSection parentSection,
            ref int id,
            string funcName,
            string description,
            IDictionary<string, string> arguments,
            int recipeLine,
            string recipeLineSyntax)
        {
            try
            {
                // id++ hands the current value to the instruction and advances the counter the
                // caller sees through ref; with id 3, the instruction gets 3 and the next created
                // item gets 4.
                var instruction = m_instructionBuilder.CreateInstruction(id++, funcName, description, arguments);
                parentSection.Add(instruction);
            }
            catch (InstructionArgumentMissingException e)
            {
                // The specific handlers put the argument name in the message; every failure,
                // including any other exception type, becomes a ParserException with the
                // function's line number and line text and keeps the original as its inner
                // exception.
                throw new ParserException(
                    $"Could not create '{funcName}' instruction. Argument '{e.ArgumentName}' is missing. {e.Message}",
                    recipeLine, recipeLineSyntax, e);
            }
            catch (InstructionArgumentInvalidException e)
            {
                throw new ParserException(
                    $"Could not create '{funcName}' instruction. Argument '{e.ArgumentName}' is invalid. {e.Message}",
                    recipeLine, recipeLineSyntax, e);
            }
            catch (InstructionArgumentTypeException e)
            {
                throw new ParserException(
                    $"Could not create '{funcName}' instruction. Argument '{e.ArgumentName}' type error. {e.Message}",
                    recipeLine, recipeLineSyntax, e);
            }
            catch (InstructionMapperException e)
            {
                throw new ParserException(
                    $"Could not create '{funcName}' instruction. {e.Message}",
                    recipeLine, recipeLineSyntax, e);
            }
            catch (InstructionException e)
            {
                throw new ParserException(
                    $"Unexpected: Could not create '{funcName}' instruction. {e.Message}",
                    recipeLine, recipeLineSyntax, e);
            }
            catch (Exception e)
            {
                throw new ParserException(
                    $"Unexpected: Could not create '{funcName}' instruction. {e.Message}",
                    recipeLine, recipeLineSyntax, e);
            }
        }

        /// <summary>
        /// Classify all usefull parts of the normalized text
        /// </summary>
        /// <param name="normalizedText">The parsed raw text after normalization</param>
        /// <param name="offset">Offset to applied to all substring indices</param>
        /// <returns>All code parts types classified</returns>
        private List<ClassifiedSpan> GetSpansFromText(string normalizedText, int offset = 0)
        {
            // These words, in any letter case, are classified as SectionCondition instead of
            // Function; ParseSection accepts them only right after a section name.
            var unknownSubTextToFunctions = new[] {"ifall", "ifany", "notifall", "notifany"};
            var classified = new List<ClassifiedSpan>();
            var textLength = normalizedText.Length;

            // Scanning starts at the first non-whitespace character; when there is none the result
            // is -1, the loop never runs and an empty list is returned.
            var currentIndex = normalizedText.IndexOf(c => !char.IsWhiteSpace(c), 0);
            while (currentIndex < textLength && currentIndex != -1)
            {
                // Exclusive end of the current span and the point where the search for the next
                // token starts; some branches move it (comments to the end of the line, colon
                // tokens to just past the colon).
                int sEndIndex;

                // ReSharper disable once SwitchStatementMissingSomeCases
                switch (normalizedText[currentIndex])
                {
                    // String
                    case '\"':
                        // A string runs to the next double quote, across spaces and newlines;
                        // adding 1 makes the end exclusive and includes the closing quote. For
                        // `"ab" x` the closing quote is at 3, giving span [0,4). With no closing
                        // quote IndexOf gives -1, so the end becomes 0.
                        sEndIndex = normalizedText.IndexOf('\"', currentIndex + 1) + 1;

                        //Missing end quote
                        if (sEndIndex == 0)
                        {
                            // An unterminated string takes the rest of the text; no parse method
                            // accepts IncompleteString, so reaching it ends in a ParserException.
                            sEndIndex = textLength;
                            classified.Add(new ClassifiedSpan(currentIndex + offset, sEndIndex + offset,
                                RecipeClassification.IncompleteString));
                        }
                        else
                        {
                            classified.Add(new ClassifiedSpan(currentIndex + offset, sEndIndex + offset,
                                RecipeClassification.String));
                        }

                        break;
                    default:
                        // Everything else must be delimited by a space
                        sEndIndex = normalizedText.IndexOf(char.IsWhiteSpace, currentIndex + 1);
                        // A token ends at the next whitespace character, or at the end of the
                        // text.
                        sEndIndex = sEndIndex != -1 ? sEndIndex : textLength;

                        // The cases are tested top to bottom, so order decides: "var" is taken
                        // before the $ test, "//x" becomes a comment before any later check, and a
                        // numeric token becomes Number before the condition words or the default
                        // branch are tried.
                        var subText = normalizedText.Substring(currentIndex, sEndIndex - currentIndex);
                        switch (subText)
                        {
                            // Variable declaration keyword
                            case var _ when subText.Equals("var", StringComparison.InvariantCultureIgnoreCase):
                                // Matches exactly "var" in any letter case.
                                classified.Add(new ClassifiedSpan(currentIndex + offset, sEndIndex + offset,
                                    RecipeClassification.VarKeyword));
                                break;
                            // Variable
                            case var _ when subText.StartsWith("$"):
                                // Any token starting with $ is a variable; the rest of it is not
                                // checked.
                                classified.Add(new ClassifiedSpan(currentIndex + offset, sEndIndex + offset,
                                    RecipeClassification.Variable));
                                break;
                            // Assignation argument
                            case var _ when subText == "=":
                                classified.Add(new ClassifiedSpan(currentIndex + offset, sEndIndex + offset,
                                    RecipeClassification.Assignation));
                                break;
                            // Comment line
                            case var _ when subText.StartsWith("//"):
                                // A comment extends to the next '\n' rather than the next
                                // whitespace, so everything after // on that line is swallowed; on
                                // the last line it runs to the end of the text. The '\n' itself is
                                // not part of the span.
                                sEndIndex = normalizedText.IndexOf("\n", currentIndex + 1, StringComparison.Ordinal);
                                sEndIndex = sEndIndex != -1 ? sEndIndex : textLength;

                                classified.Add(new ClassifiedSpan(currentIndex + offset, sEndIndex + offset,
                                    RecipeClassification.Comment));
                                break;
                            // Section keyword
                            case var _ when subText.StartsWith("Section", StringComparison.InvariantCultureIgnoreCase):
                                // Any token that begins with "Section" in any letter case matches,
                                // such as "SECTION" or "Sections".
                                classified.Add(new ClassifiedSpan(currentIndex + offset, sEndIndex + offset,
                                    RecipeClassification.SectionKeyword));
                                break;
                            // Section Start
                            case var _ when subText.Equals("{"):
                                classified.Add(new ClassifiedSpan(currentIndex + offset, sEndIndex + offset,
                                    RecipeClassification.SectionOpen));
                                break;
                            // Section End
                            case var _ when subText.Equals("}"):
                                classified.Add(new ClassifiedSpan(currentIndex + offset, sEndIndex + offset,
                                    RecipeClassification.SectionClose));
                                break;
                            // Number
                            case var _ when int.TryParse(subText, out _):
                                // int.TryParse accepts signed integers that fit in Int32, such as
                                // -12; "3.5" or out-of-range digits fall through to the default
                                // branch and become a Function or ArgumentName.
                                classified.Add(new ClassifiedSpan(currentIndex + offset, sEndIndex + offset,
                                    RecipeClassification.Number));
                                break;
                            // Known unknown function like IfAll
                            case var _ when unknownSubTextToFunctions.Any(c => c.Equals(subText, StringComparison.OrdinalIgnoreCase)):
                                classified.Add(new ClassifiedSpan(currentIndex + offset, sEndIndex + offset,
                                    RecipeClassification.SectionCondition));
                                break;
                            default:

                                // Tokens containing a colon are split at their first colon.
                                if (subText.Contains(':'))
                                {
                                    if (subText.Length == 1)
                                    {
                                        classified.Add(new ClassifiedSpan(currentIndex + offset, sEndIndex + offset,
                                            RecipeClassification.ArgumentSeparator));
                                    }
                                    else
                                    {
                                        var semicolonIndex = subText.IndexOf(':');

                                        // When the colon is the first character, as in ":5", no
                                        // name span is emitted, only the separator.
                                        if (semicolonIndex != 0)
                                        {
                                            classified.Add(new ClassifiedSpan(currentIndex + offset,
                                                currentIndex + offset + semicolonIndex,
                                                RecipeClassification.ArgumentName));
                                        }

                                        classified.Add(new ClassifiedSpan(currentIndex + offset + semicolonIndex,
                                            currentIndex + offset + semicolonIndex + 1,
                                            RecipeClassification.ArgumentSeparator));

                                        // Scanning resumes right after the colon so the rest of
                                        // the token is classified on its own. Example: "Count:5"
                                        // at index 10 gives ArgumentName [10,15) and
                                        // ArgumentSeparator [15,16), then "5" at 16 is scanned as
                                        // a Number. "a:b:c" splits again on the rescan.
                                        sEndIndex = currentIndex + semicolonIndex + 1;
                                    }
                                }
                                else
                                {
                                    // For a bare word, look ahead to the next non-whitespace
                                    // character after it to see whether a detached colon follows.
                                    var nextNonSpaceIndex = normalizedText.IndexOf(c => !char.IsWhiteSpace(c), sEndIndex);

                                    // Searched from the token's start; -1 means the token is on
                                    // the last line.
                                    var nextNewLineIndex = normalizedText.IndexOf("\n", currentIndex,
                                        StringComparison.Ordinal);

                                    // Because variables can be loose space, we check for ':', except if it's on another line
                                    if (nextNonSpaceIndex != -1 && normalizedText[nextNonSpaceIndex].Equals(':') &&
                                        (nextNewLineIndex == -1 || nextNonSpaceIndex < nextNewLineIndex))
                                    {
                                        // In "Count : 5" the next non-space character is ':' on
                                        // the same line, so Count is an ArgumentName and the lone
                                        // ':' later becomes a separator. If the colon only appears
                                        // on a following line, the word is treated as a Function.
                                        classified.Add(new ClassifiedSpan(currentIndex + offset, sEndIndex + offset,
                                            RecipeClassification.ArgumentName));
                                    }
                                    else
                                    { 
                                        // Any remaining bare word is a Function name;
                                        // ParseFunction then requires a description string right
                                        // after it.
                                        classified.Add(new ClassifiedSpan(currentIndex + offset, sEndIndex  + offset,
                                            RecipeClassification.Function));
                                    }
                                }

                                break;
                        }

                        break;
                }

                // The next token starts at the first non-whitespace character at or after
                // sEndIndex; -1 ends the loop.
                currentIndex =
                    normalizedText.IndexOf(c => !char.IsWhiteSpace(c), sEndIndex);
            }

            return classified;
        }

        /// <summary>
        /// Unify different unnatural variant of raw script
        /// </summary>
        /// <param name="cslRawText">Raw script text</param>
        /// <returns>Normalized script text</returns>
        private static string NormalizeText(string cslRawText)
        {
            // Only "\r\n" pairs are rewritten, so lines end in '\n', which the comment spans and
            // the '\n' line splits used for error text rely on.
            return cslRawText.Replace("\r\n", "\n");
        }

        /// <summary>
        /// From a classification, create a command model, SP by SP
        /// </summary>
        private IInstructionSection ParseFromClassification(string normalizedText, IReadOnlyList<ClassifiedSpan> classified)
        {
            if (classified.Count == 0)
            {
                throw new ParserException("Empty file", 0, string.Empty);
            }

            // The root takes id 0, so the first created instruction or section gets 1.
            var id = 0;
            var classifiedIndex = 0;
            IInstructionSection mainSection = new InstructionSection(id++, "ROOT");
            // The root pass keeps going until every span is consumed; it either returns normally
            // or throws. Items are added into mainSection in place.
            ParseSection(normalizedText, classified, ref id, ref classifiedIndex, ref mainSection, true);

            return mainSection;
        }

        /// <summary>
        /// Returns true if a function was processed, useful to parse multiple instructions
        /// </summary>
        private bool ParseFunction(
            string normalizedText,
            IReadOnlyList<ClassifiedSpan> classified,
            ref int id,
            ref int classifiedIndex,
            ref IInstructionSection parentSection,
            string outputName = null)
        {
            if (classifiedIndex >= classified.Count)
            {
                return false;
            }

            if (classified[classifiedIndex].ClassifiedAs != RecipeClassification.Function)
            {
                return false;
            }

            var functionName = classified[classifiedIndex].GetSubstring(normalizedText);
            var functionLine = classified[classifiedIndex].GetLineNumber(normalizedText);
            // The line number is used as one-based here; this line text is what error messages
            // from instruction creation show.
            var functionSyntax = normalizedText.Split('\n').ElementAt(functionLine -1);

            classifiedIndex++;

            // Only functions with direct string as descriptions are allowed
            if (classifiedIndex >= classified.Count || classified[classifiedIndex].ClassifiedAs != RecipeClassification.String)
            {
                // Math.Min clamps the index so that, when the span list has run out, the error
                // reports the last span instead of indexing past the end.
                throw new ParserException("Expected a string after a Function declaration.", classified[Math.Min(classifiedIndex, classified.Count - 1)].GetLineNumber(normalizedText), classified[Math.Min(classifiedIndex, classified.Count - 1)].GetSubstring(normalizedText));
            }

            // Trim removes every leading and trailing quote character, so "Stir well" becomes Stir
            // well.
            var instructionDescription = classified[classifiedIndex].GetSubstring(normalizedText).Trim('\"');

            // Case-insensitive keys make "count" and "Count" the same argument, so repeating
            // either is rejected as a duplicate.
            IDictionary<string, string> funcArguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Add an optional output variable name
            if (outputName != null)
            {
                // Output is stored before the script's own arguments, so on an assigned call a
                // script argument named Output, in any case, is rejected as a duplicate.
                funcArguments["Output"] = outputName;
            }

            classifiedIndex++;

            // Parse all arguments for the final instruction
            while (classifiedIndex < classified.Count && classified[classifiedIndex].ClassifiedAs == RecipeClassification.ArgumentName)
            {
                // arg tag
                var argNameValue = classified[classifiedIndex].GetSubstring(normalizedText);

                classifiedIndex++;

                // semicolon
                if (classifiedIndex >= classified.Count || classified[classifiedIndex].ClassifiedAs != RecipeClassification.ArgumentSeparator)
                {
                    // A name must be followed by a separator; a name whose colon was on another
                    // line lands here.
                    throw new ParserException("No argument name-value semicolon separator found (:)", classified[Math.Min(classifiedIndex, classified.Count - 1)].GetLineNumber(normalizedText), classified[Math.Min(classifiedIndex, classified.Count - 1)].GetSubstring(normalizedText));
                }

                classifiedIndex++;

                // arg value (string, number or variable)
                if (classifiedIndex >= classified.Count || (classified[classifiedIndex].ClassifiedAs != RecipeClassification.Number && classified[classifiedIndex].ClassifiedAs != RecipeClassification.Variable && classified[classifiedIndex].ClassifiedAs != RecipeClassification.String))
                {
                    // Values may be Number, Variable or String spans; all are passed on as text, a
                    // variable with its $ and a number as digits, and the builder interprets them.
                    throw new ParserException("Invalid argument value found", classified[Math.Min(classifiedIndex, classified.Count - 1)].GetLineNumber(normalizedText), classified[Math.Min(classifiedIndex, classified.Count - 1)].GetSubstring(normalizedText));
                }

                var argValue = classified[classifiedIndex].GetSubstring(normalizedText).Trim('\"');

                if (funcArguments.ContainsKey(argNameValue))
                {
                    throw new ParserException($"Argument '{argNameValue}' is defined more than once", classified[classifiedIndex].GetLineNumber(normalizedText), classified[classifiedIndex].GetSubstring(normalizedText));
                }

                funcArguments.Add(argNameValue, argValue);

                // The loop stops at the first span that is not an ArgumentName; that span is left
                // for the caller. Example: `Wait "pause" Seconds:5` yields Wait with description
                // pause and {Seconds: 5}.
                classifiedIndex++;
            }

            // The instruction is built only after all arguments are collected; error context uses
            // the function name's line even when arguments continue on later lines.
            CreateInstruction(ref parentSection, ref id, functionName, instructionDescription, funcArguments, functionLine, functionSyntax);
            return true;
        }

        /// <summary>
        /// Returns true if a section has been parsed, including all nested ones, useful to parse multiple sections
        /// </summary>
        private bool ParseSection(string normalizedText, IReadOnlyList<ClassifiedSpan> classified, ref int id,
            ref int classifiedIndex, ref IInstructionSection parentSection, bool isRoot = false)
        {
            if (classifiedIndex >= classified.Count)
            {
                return false;
            }

            // Taken before it is known whether this span starts a section, and used only in error
            // messages; at the root it is the line of the first span.
            var sectionLine = classified[classifiedIndex].GetLineNumber(normalizedText);
            var sectionSyntax = normalizedText.Split('\n').ElementAt(sectionLine -1);


            string sectionName = null;
            // At the root no new section is created, so statements go straight into the section
            // that was passed in.
            var section = parentSection;

            // Don't require a section for root
            if (!isRoot)
            {
                var types = new List<string>();
                var condition = "";

                // Returns false without consuming anything, so the caller can try the closing
                // brace or report the line.
                if (classified[classifiedIndex].ClassifiedAs != RecipeClassification.SectionKeyword)
                {
                    return false;
                }

                classifiedIndex += 1;

                if (classifiedIndex >= classified.Count || classified[classifiedIndex].ClassifiedAs != RecipeClassification.String)
                {
                    throw new ParserException("Expected Section name", sectionLine, sectionSyntax);
                }

                // The name keeps its quotes here; they are trimmed when passed to the builder,
                // while error messages show the quoted form.
                sectionName = classified[classifiedIndex].GetSubstring(normalizedText);
                classifiedIndex += 1;

                // Conditional section ?
                if (classifiedIndex < classified.Count && classified[classifiedIndex].ClassifiedAs == RecipeClassification.SectionCondition)
                {
                    // If yes put all the strings in a list
                    condition = classified[classifiedIndex].GetSubstring(normalizedText);
                    // The condition word is kept as written; the String, Variable and Number spans
                    // that follow are collected as operands, quotes stripped, until a span of
                    // another kind appears.
                    classifiedIndex += 1;


                    while (classifiedIndex < classified.Count && (classified[classifiedIndex].ClassifiedAs == RecipeClassification.String || classified[classifiedIndex].ClassifiedAs == RecipeClassification.Variable || classified[classifiedIndex].ClassifiedAs == RecipeClassification.Number))
                    {
                        // Strip quotes and add
                        types.Add(classified[classifiedIndex].GetSubstring(normalizedText).Trim('\"'));
                        classifiedIndex += 1;
                    }

                }

                // A '{' must follow the name, or the operands when there is a condition.
                if (classifiedIndex >= classified.Count || classified[classifiedIndex].ClassifiedAs != RecipeClassification.SectionOpen)
                {
                    throw new ParserException("Expected Section Start", sectionLine, sectionSyntax);
                }

                try
                {
                    // The choice depends on whether any operands were collected: with operands a
                    // conditional section is built, otherwise a plain one; either way the id comes
                    // from the shared counter.
                    section = types.Any()
                        ? m_instructionBuilder.CreateConditionalInstructionSection(id++,
                            sectionName.Trim('\"'), condition, types)
                        : m_instructionBuilder.CreateInstructionSection(id++, sectionName.Trim('\"'));
                }
                catch (InstructionArgumentMissingException e)
                {
                    // Builder failures are translated the same way as for instructions, using the
                    // section header's line and text.
                    throw new ParserException(
                        $"Could not create '{sectionName}' section. Argument '{e.ArgumentName}' is missing. {e.Message}",
                        sectionLine, sectionSyntax, e);
                }
                catch (InstructionArgumentInvalidException e)
                {
                    throw new ParserException(
                        $"Could not create '{sectionName}' section. Argument '{e.ArgumentName}' is invalid. {e.Message}",
                        sectionLine, sectionSyntax, e); 
                }
                catch (InstructionArgumentTypeException e)
                {
                    throw new ParserException(
                        $"Could not create '{sectionName}' section. Argument '{e.ArgumentName}' type error. {e.Message}",
                        sectionLine, sectionSyntax, e);
                }
                catch (InstructionMapperException e)
                {
                    throw new ParserException(
                        $"Could not create '{sectionName}' section. {e.Message}",
                        sectionLine, sectionSyntax, e);
                }
                catch (InstructionException e)
                {
                    throw new ParserException(
                        $"Unexpected: Could not create '{sectionName}' section. {e.Message}",
                        sectionLine, sectionSyntax, e);
                }
                catch (Exception e)
                {
                    throw new ParserException(
                        $"Unexpected: Could not create '{sectionName}' section. {e.Message}",
                        sectionLine, sectionSyntax, e);
                }

                // The '{' span is consumed only after the section has been built.
                classifiedIndex += 1;

                // The builder's result must be an InstructionSection at runtime for this cast; the
                // cast sits outside the try, so its failure is not wrapped in a ParserException.
                parentSection.Add((InstructionSection)section);
            }

            // Loop through all the inner instruction inside this section
            while (classifiedIndex < classified.Count)
            {
                // Each parser returns false without consuming when the current span is not its
                // leading token, so the chain falls through to the next one; the recursive
                // ParseSection call handles nesting, and each nested call consumes its own '}'.
                if (!ParseVariableCreation(normalizedText, classified, ref id, ref classifiedIndex, ref section) &&
                    !ParseVariableAssignment(normalizedText, classified, ref id, ref classifiedIndex, ref section) &&
                    !ParseFunction(normalizedText, classified, ref id, ref classifiedIndex, ref section) &&
                    !ParseComment(normalizedText, classified, ref classifiedIndex, ref section) &&
                    !ParseSection(normalizedText, classified, ref id, ref classifiedIndex, ref section))
                {
                    // Only a non-root section can be closed by '}'; at the root a '}' falls
                    // through to the error below.
                    if (!isRoot && classified[classifiedIndex].ClassifiedAs == RecipeClassification.SectionClose)
                    {
                        classifiedIndex += 1;
                        return true;
                    }

                    // At the root sectionName is null, so the message shows empty quotes.
                    throw new ParserException($"Unable to parse this line while parsing section '{sectionName}'.", classified[classifiedIndex].GetLineNumber(normalizedText), classified[classifiedIndex].GetSubstring(normalizedText));
                }
            }

            // If we stop iterating and yet we did not reach the closing token
            if(!isRoot)
            {
                // Spans ran out before this nested section's '}'; reported at the section header
                // line.
                throw new ParserException($"The section '{sectionName}' was not properly closed.", sectionLine, sectionSyntax);
            }

            return true;
        }

        /// <summary>
        /// Returns true if a Variable Assignation happened, useful to parse multiple assignation
        /// </summary>
        private bool ParseVariableAssignment(
            string normalizedText,
            IReadOnlyList<ClassifiedSpan> classified,
            ref int id,
            ref int classifiedIndex,
            ref IInstructionSection parentSection,
            bool optionalAssignation = false)
        {
            if (classifiedIndex >= classified.Count)
            {
                return false;
            }

            if (classified[classifiedIndex].ClassifiedAs != RecipeClassification.Variable)
            {
                return false;
            }

            var assignationName = classified[classifiedIndex].GetSubstring(normalizedText);
            var assignationLine = classified[classifiedIndex].GetLineNumber(normalizedText);
            // Kept for error context when the instruction is created.
            var assignationSyntax = normalizedText.Split('\n').ElementAt(assignationLine -1);

            classifiedIndex += 1;

            // Equals sign required
            if (classifiedIndex >= classified.Count || classified[classifiedIndex].ClassifiedAs != RecipeClassification.Assignation)
            {
                // The assignment is optional only when called from ParseVariableCreation; it then
                // returns false having consumed the variable span, so `var $x` alone is complete.
                if (!optionalAssignation)
                {
                    throw new ParserException("Expected assignation", classified[Math.Min(classifiedIndex, classified.Count - 1)].GetLineNumber(normalizedText), classified[Math.Min(classifiedIndex, classified.Count - 1)].GetSubstring(normalizedText));
                }
                return false;
            }

            classifiedIndex += 1;

            // Value must either be a string, a number or a variable to reassign
            if (classifiedIndex >= classified.Count || (classified[classifiedIndex].ClassifiedAs != RecipeClassification.String && classified[classifiedIndex].ClassifiedAs != RecipeClassification.Variable && classified[classifiedIndex].ClassifiedAs != RecipeClassification.Number && classified[classifiedIndex].ClassifiedAs != RecipeClassification.Function))
            {
                // Unlike function arguments, a Function span is accepted as a value here.
                throw new ParserException("Expected string, number or variable assignation", classified[Math.Min(classifiedIndex, classified.Count - 1)].GetLineNumber(normalizedText), classified[Math.Min(classifiedIndex, classified.Count - 1)].GetSubstring(normalizedText));
            }

            // Need to pass a new variable to emit
            if (classified[classifiedIndex].ClassifiedAs == RecipeClassification.Function)
            {
                // ParseFunction consumes the function spans itself and receives the variable as
                // its Output argument; `$x = Read "read it"` yields a Read instruction with Output
                // "$x".
                ParseFunction(normalizedText, classified, ref id, ref classifiedIndex, ref parentSection, assignationName);

            }
            else
            {
                // `$x = 5` yields SetVariableValue with Name "$x" and NewValue "5"; `$x = $y`
                // stores the text "$y".
                var newValue = classified[classifiedIndex].GetSubstring(normalizedText).Trim('\"');

                // The description embeds the value via StringHelpers.FormatAndTruncate with a
                // limit of 50.
                CreateInstruction(ref parentSection, ref id, "SetVariableValue", $"Set the variable '{assignationName}' value to {StringHelpers.FormatAndTruncate(newValue, 50)}.",
                    new Dictionary<string, string>()
                    {
                        {"Name", assignationName},
                        {"NewValue", newValue}
                    }, assignationLine, assignationSyntax);
                // The literal branch must step past its value span itself; the function branch
                // already did inside ParseFunction.
                classifiedIndex += 1;

            }

            return true;
        }

        /// <summary>
        /// Returns true if the variable was created, useful to process multiple variable creations
        /// </summary>
        private bool ParseVariableCreation(
            string normalizedText, IReadOnlyList<ClassifiedSpan> classified, ref int id, ref int classifiedIndex,
            ref IInstructionSection parentSection)
        {
            if (classifiedIndex >= classified.Count)
            {
                return false;
            }

            if (classified[classifiedIndex].ClassifiedAs != RecipeClassification.VarKeyword)
            {
                return false;
            }

            classifiedIndex += 1;

            // Expect new variable identifier
            if (classifiedIndex >= classified.Count || classified[classifiedIndex].ClassifiedAs != RecipeClassification.Variable)
            {
                // After var, only a $ variable is accepted.
                throw new ParserException("Expected variable declaration", classified[Math.Min(classifiedIndex, classified.Count - 1)].GetLineNumber(normalizedText), classified[Math.Min(classifiedIndex, classified.Count - 1)].GetSubstring(normalizedText));
            }

            var variableName = classified[classifiedIndex].GetSubstring(normalizedText);
            var varLine = classified[classifiedIndex].GetLineNumber(normalizedText);
            var varSyntax = normalizedText.Split('\n').ElementAt(varLine -1);

            // Allocate the new value
            CreateInstruction(ref parentSection, ref id, "CreateVariable", $"Create the variable '{variableName}'.",
                new Dictionary<string, string>()
                {
                    {"Name", variableName},
                    {"Value", ""}
                }, varLine, varSyntax);

            // Optional assignation
            ParseVariableAssignment(normalizedText, classified, ref id, ref classifiedIndex, ref parentSection, true);  

            // Returns true whether or not an initial assignment followed.
            return true;
        }


    }
}
