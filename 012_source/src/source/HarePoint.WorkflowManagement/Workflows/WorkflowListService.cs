using System;
using System.Collections.Generic;
using System.Linq;
using HarePoint.WorkflowManagement.Base;
using HarePoint.WorkflowMigrator.Common;
using HarePoint.WorkflowMigrator.Common.ClaimsAuth;
using Microsoft.SharePoint.Client;
using static HarePoint.WorkflowMigrator.Common.SharePointUtils;

namespace HarePoint.WorkflowManagement.Workflows
{
    /// <summary>
    /// Finds and creates the task and history lists workflows use on a site.
    /// </summary>
    public class WorkflowListService
    {
        private readonly ClientContextEx _context;
        private readonly ILogWrite _log;

        public WorkflowListService(ClientContextEx context, ILogWrite log)
        {
            _context = context;
            _log = log;
        }

        /// <summary>
        /// Returns the site's workflow task list (the one with the default name, else the first task list);
        /// creates it when the site has none.
        /// </summary>
        public Guid GetDefaultWorkflowTaskList()
        {
            var title = GetTaskListName(_context);
            var list = FindList(title, (int)ListTemplateType.Tasks) ?? CreateNewTaskList(title);
            return list.Id;
        }

        /// <summary>
        /// Returns the site's workflow history list (the one with the default name, else the first history list);
        /// creates it when the site has none.
        /// </summary>
        public Guid GetDefaultWorkflowHistoryList()
        {
            var title = GetHistoryListName(_context);
            var list = FindList(title, (int)ListTemplateType.WorkflowHistory) ?? CreateNewHistoryList(title);
            return list.Id;
        }

        public List CreateNewTaskList(string title)
        {
            return CreateList(title, (int)ListTemplateType.Tasks, false);
        }

        public List CreateNewHistoryList(string title)
        {
            return CreateList(title, (int)ListTemplateType.WorkflowHistory, true);
        }

        private List FindList(string title, int template)
        {
            IEnumerable<List> query = null;
            _context.Execute(() =>
            {
                query = _context.LoadQuery(
                    _context.Web.Lists.Where(l => l.BaseTemplate == template).Include(l => l.Id, l => l.Title));
            });

            var lists = query.ToArray();
            return lists.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase))
                ?? lists.FirstOrDefault();
        }

        /// <summary>
        /// Creates a list; workflow history lists are hidden, as SharePoint creates them.
        /// </summary>
        private List CreateList(string title, int template, bool hidden)
        {
            if (_log != null)
            {
                _log.WriteLogFull("Creating list '{0}' (template {1}).", title, template);
            }

            List list = null;
            _context.Execute(() =>
            {
                list = _context.Web.Lists.Add(new ListCreationInformation
                {
                    Title = title,
                    TemplateType = template
                });
                if (hidden)
                {
                    list.Hidden = true;
                    list.Update();
                }
                _context.Load(list, l => l.Id, l => l.Title);
            });

            if (_log != null)
            {
                _log.WriteLogFull("List '{0}' has been created, id={1}.", list.Title, list.Id);
            }
            return list;
        }
    }
}
