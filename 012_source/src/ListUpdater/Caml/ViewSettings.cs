using HarePoint.WorkflowManagement.CsomHelpers.Caml;
using System;
using System.Collections.Generic;

namespace HarePoint.WorkflowManagement.CsomHelpers.Caml
{
    /// <summary>
    /// Provides all View element attributes that cannot be specified using CAML query and view fields.
    /// </summary>
    public class ViewSettings
    {
        private int _rowLimit;

        public ViewSettings()
        {
            this.ViewFields = new List<string>();
        }

        public CamlQueryScope Scope { get; set; }

        public int RowLimit
        {
            get
            {
                return _rowLimit;
            }

            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                this._rowLimit = value;
            }
        }

        public List<string> ViewFields { get; }
    }
}
