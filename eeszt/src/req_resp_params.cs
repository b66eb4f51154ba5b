/*
 * Value type bundling string and integer fields; assigning it copies all eight fields.
 */
namespace eeszt
{
    public struct req_resp_params
    {
        public string Key;
        public string node;
        public string prefix;
        public string Value;
        public int Number;
        public string nodename;
        public int nodenumber;
        public string url;
    }
}
