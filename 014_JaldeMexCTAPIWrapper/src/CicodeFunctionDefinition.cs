using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JaldeMex.CTAPIWrapper
{
    /// <summary>
    /// Name and arguments of one Cicode call, rendered into a command string.
    /// </summary>
    public class CicodeFunctionDefinition
    {
        protected string FunctionName { get; set; }
        protected IConvertible[] Parameters { get; set; }

        /// <summary>
        /// Create a CicodeFunctionDefinition with all the information a Cicode function needs.
        /// </summary>
        /// <param name="functionName">The name of the Cicode function.</param>
        /// <param name="args">All the arguments the function needs. Use a null value if a parameter is not required, object will be used if possible: Object.Empty doesn't exist.</param>
        public CicodeFunctionDefinition(string functionName, params IConvertible[] args)
        {
            this.FunctionName = functionName;
            this.Parameters = args;
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="CicodeFunctionDefinition"/> class with no parameters.
        /// </summary>
        /// <param name="functionName">The name of the Cicode function.</param>
        public CicodeFunctionDefinition(string functionName) : this(functionName, null)
        {
        }

        /// <summary>
        /// Build the command that will be executed on the Torleren System.
        /// </summary>
        /// <returns>Command to be used in a Cicode execution request.</returns>
        public virtual string BuildCommand()
        {
            StringBuilder parameterList = new StringBuilder();
            // Add all parameters to Parameter List
            if (this.Parameters != null)
            {

                // Count() is the LINQ extension over the array and gives the same value as Length.
                for (int i = 0; i < this.Parameters.Count(); i++)
                {
                    // The comma is added before every argument after the first, so a null argument
                    // still keeps its position, e.g. (1,,"a").
                    if (i > 0)
                    {
                        parameterList.Append(",");
                    }
                    if (this.Parameters[i] != null)
                    {
                        // Check if string. Strings need to have quotation marks around them.
                        if (this.Parameters[i].GetTypeCode() == TypeCode.String)
                        {
                            // Escape the Cicode escape character and quotation marks, then add quotation marks around the string.
                            string escaped = this.Parameters[i].ToString().Replace("^", "^^").Replace("\"", "^\"");
                            parameterList.Append(string.Format("\"{0}\"", escaped));
                        }
                        else
                        {
                            parameterList.Append(this.Parameters[i].ToString());
                        }
                    }
                    else
                    {
                        // An empty argument keeps the slot so later arguments stay in position.
                        parameterList.Append("");
                    }
                }
            }
            // Assemble the complete function.
            return FunctionName + "(" + parameterList.ToString() + ")";
        }
    }
}
