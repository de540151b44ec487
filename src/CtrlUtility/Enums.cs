using System;

namespace CtrlUtility
{
    /// <summary>
    /// Control Type 
    /// </summary>
    public enum CTRL_TYPE
    {
        /// <summary>
        /// Controller with now TCP/IP Protocol
        /// </summary>
        TELNET,

        /// <summary>
        /// Controller with serial port
        /// </summary>
        RS232,

        /// <summary>
        /// Controller with now UDP/IP Protocol
        /// </summary>
        UDP_TELNET
    }

    /// <summary>
    /// Role Type
    /// </summary>
    public enum ROLE_TYPE
    {
        /// <summary>
        /// analyser
        /// </summary>
        ANALYSER,
        /// <summary>
        /// pattern generator
        /// </summary>
        PATTERN,
        /// <summary>
        /// matrix
        /// </summary>
        MATRIX,
        /// <summary>
        /// unit
        /// </summary>
        UNIT,           // pattern + analyser

        /// <summary>
        /// unknown
        /// </summary>
        UNKNOWN,        // we don't know it.
    };
}
