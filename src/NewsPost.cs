/*
 * One post of the server news as news.json publishes it: its id, its title and its yyyy-MM-dd date.
 * Public, so that the JSON serializer reads it without attributes.
 */
namespace AlroTo
{
    public sealed class NewsPost
    {
        public int id;
        public string title, date;
    }
}
