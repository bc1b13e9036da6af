/*
 * Tallies workflow instance states into counts per outcome and carries the location labels of the
 * scope being counted. AddCounter folds another counter's counts into this one.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace HarePoint.WorkflowMonitor
{
    class StatusCounter
    {
        // add +1 for next state
        public void UpdateCounters(SPWorkflowState state)
        {
            // Error
            if ((state & Microsoft.SharePoint.Workflow.SPWorkflowState.Faulting) == Microsoft.SharePoint.Workflow.SPWorkflowState.Faulting)
            {
                // The flags are tested in the order Faulting, Completed, Cancelled, and only the
                // first match is counted. A state with both Faulting and Completed therefore
                // counts as an error. A state with none of the three changes no counter, Total
                // included.
                ErrorOccurred++;
                Total++;
                return;
            }
            // Complete
            if ((state & Microsoft.SharePoint.Workflow.SPWorkflowState.Completed) == Microsoft.SharePoint.Workflow.SPWorkflowState.Completed)
            {
                Completed++;
                Total++;
                return;
            }
            // Cancel
            if ((state & Microsoft.SharePoint.Workflow.SPWorkflowState.Cancelled) == Microsoft.SharePoint.Workflow.SPWorkflowState.Cancelled)
            {
                Canceled++;
                Total++;
                return;
            }
        }

        public void AddCounter(StatusCounter sc) {
            this.ErrorOccurred += sc.ErrorOccurred;
            this.Canceled += sc.Canceled;
            this.Completed += sc.Completed;
            this.Total += sc.Total;
            // The location labels are overwritten, not merged, so after several additions they
            // name the last counter added.
            this.List = sc.List;
            this.Web = sc.Web;
            this.Site = sc.Site;
            this.WebApp = sc.WebApp;
            this.Assoc = sc.Assoc;
        }

        public int Total { get; set; }

        public int Canceled { get; set; }

        public int Completed { get; set; }

        public int ErrorOccurred { get; set; }

        public String WebApp { get; set; }

        public String Site { get; set; }

        public String Web { get; set; }

        public String List { get; set; }
        public string Assoc { get; set; }

    }
}
