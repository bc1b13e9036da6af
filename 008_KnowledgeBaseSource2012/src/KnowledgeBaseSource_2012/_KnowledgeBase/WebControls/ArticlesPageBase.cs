using HarePoint.KnowledgeBase.Diagnostics;
using HarePoint.KnowledgeBase.DevExpressUtils;
using HarePoint.KnowledgeBase.WebControls;
using Microsoft.SharePoint;

namespace HarePoint.KnowledgeBase.WebControls
{
    /// <summary>
    /// Базовый класс для страниц HKB
    /// </summary>
    public class ArticlesPageBase : HKBPageBase
    {
     }
}
