/*
 * Parses one token from the source text, starting at a given position.
 */
namespace HarePoint.KnowledgeBase.Search.Query
{
    public interface ITokenParser
    {
        Token Parse(string source, int start);
    }
}
