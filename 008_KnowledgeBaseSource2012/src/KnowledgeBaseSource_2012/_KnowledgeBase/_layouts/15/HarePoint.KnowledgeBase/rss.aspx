<%@ Page Language="C#" Inherits="HarePoint.KnowledgeBase.Layouts.HarePoint.KnowledgeBase.rss, HarePoint.KnowledgeBase" %>
