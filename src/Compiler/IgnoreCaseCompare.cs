/*
 * Case-insensitive string equality for collections, hashing by length so strings differing only in
 * case share a bucket.
 */
using System;
using System.Collections.Generic;

namespace Compiler
{
    public class IgnoreCaseCompare : IEqualityComparer<string>
    {

        public bool Equals(string x, string y)
        {
            return String.Compare(x, y, true) == 0;
        }

        public int GetHashCode(string obj)
        {
            return obj.Length;
        }
    }

}
