/*
 * Groups the variants that Scanner files under one block name; ToString prints each variant,
 * through Variant.ToString, on its own line.
 */
using Loki.Debugging;
using Loki.Tokens;

namespace Loki
{
    public class Class
    {

        public string? name { get; set; }
        public Type type { get; set; }
        public List<Variant> Variants { get; set; }


        public Class()
        {
            Variants = new List<Variant>();
        }

        public enum Type
        {
            Function,
            Sequence,
        }

        public override string ToString()
        {
            return string.Join("\n", Variants);
        }
    }
}
