/*
 * Plain holder of two settable strings with no validation.
 */
using System;

namespace FenmeBex.CustomAlerts.Lib
{
    public class PredifinedTemplate
    {
        /// <summary>
        /// Both properties stay null until assigned.
        /// </summary>
        public String Daily { get; set; }
        public String Intermediate { get; set; }
    }
}
