/*
 * login ignores both arguments and returns false every time.
 */
namespace nordavik.general
{
    class office365
    {
        public bool login(string username, string password)
        {
            return false;
        }
    }
}
