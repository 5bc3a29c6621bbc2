// Stand-in for the docopt.net package (not served here): parses argv against a usage text with the
// docopt rules that MainArgs relies on. Written from its callers; see README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DocoptNet
{
    public class Docopt
    {
        public IDictionary<string, ValueObject> Apply(string doc, ICollection<string> argv, bool help = true,
            object version = null, bool optionsFirst = false, bool exit = false)
        {
            var usage = UsageSection(doc);
            var tokens = argv.ToList();
            // Only --help triggers help, and the version and optionsFirst arguments are ignored.
            // docopt.net also answers -h, prints the version for --version when one is given, and
            // honours optionsFirst.
            if (help && tokens.Contains("--help"))
            {
                Console.WriteLine(doc.Trim());
                if (exit) Environment.Exit(0);
                throw new DocoptExitException(doc.Trim());
            }

            // Patterns come from the usage lines alone, and no Options section is read. An option
            // is therefore a bare flag set to true, with no option arguments, --name=value forms,
            // stacked short options or aliases, unlike docopt.net.
            var patterns = usage.Split('\n').Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0)
                .Select(l => Parse(Tokenize(l).Skip(1).ToList())).ToList();
            var result = new Dictionary<string, ValueObject>();
            foreach (var leaf in patterns.SelectMany(p => p.Leaves()))
            {
                result[leaf.Name] = leaf.Kind == LeafKind.Argument ? null : new ValueObject(false);
            }

            foreach (var pattern in patterns)
            {
                var values = new Dictionary<string, object>();
                var left = pattern.Match(tokens, values);
                if (left != null && left.Count == 0)
                {
                    foreach (var pair in values)
                    {
                        result[pair.Key] = new ValueObject(pair.Value);
                    }
                    return result;
                }
            }

            if (exit)
            {
                Console.WriteLine(usage);
                Environment.Exit(1);
            }
            throw new DocoptExitException(usage);
        }

        static string UsageSection(string doc)
        {
            var match = Regex.Match(doc, @"usage:.*?(?=\n\s*\n|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return match.Value.Replace("\r", "").Trim();
        }

        static IEnumerable<string> Tokenize(string line)
        {
            return Regex.Matches(line, @"\(|\)|\[|\]|\||[^\s()\[\]|]+").Cast<Match>().Select(m => m.Value);
        }

        static Node Parse(List<string> tokens)
        {
            var position = 0;
            var node = ParseAlternatives(tokens, ref position);
            return node;
        }

        static Node ParseAlternatives(List<string> tokens, ref int position)
        {
            var alternatives = new List<Node> { ParseSequence(tokens, ref position) };
            while (position < tokens.Count && tokens[position] == "|")
            {
                position++;
                alternatives.Add(ParseSequence(tokens, ref position));
            }
            return alternatives.Count == 1 ? alternatives[0] : new Node { Type = NodeType.Either, Children = alternatives };
        }

        static Node ParseSequence(List<string> tokens, ref int position)
        {
            var sequence = new Node { Type = NodeType.Required };
            while (position < tokens.Count && tokens[position] != "|" && tokens[position] != ")" && tokens[position] != "]")
            {
                var token = tokens[position++];
                if (token == "(" || token == "[")
                {
                    var inner = ParseAlternatives(tokens, ref position);
                    position++;
                    sequence.Children.Add(token == "(" ? inner : new Node { Type = NodeType.Optional, Children = { inner } });
                }
                else if (token.StartsWith("-"))
                {
                    sequence.Children.Add(new Node { Type = NodeType.Leaf, Kind = LeafKind.Option, Name = token });
                }
                else if (token.StartsWith("<") || token.ToUpperInvariant() == token)
                {
                    // A token such as ... is unchanged by upper-casing, so it becomes an argument
                    // leaf here, while docopt.net reads it as repetition.
                    sequence.Children.Add(new Node { Type = NodeType.Leaf, Kind = LeafKind.Argument, Name = token });
                }
                else
                {
                    sequence.Children.Add(new Node { Type = NodeType.Leaf, Kind = LeafKind.Command, Name = token });
                }
            }
            return sequence;
        }

        enum NodeType { Leaf, Required, Optional, Either }

        enum LeafKind { Command, Argument, Option }

        class Node
        {
            public NodeType Type;
            public LeafKind Kind;
            public string Name;
            public List<Node> Children = new List<Node>();

            public IEnumerable<Node> Leaves()
            {
                return Type == NodeType.Leaf ? new[] { this } : Children.SelectMany(c => c.Leaves());
            }

            /// <summary>
            /// Returns the tokens left after matching, or null when this node does not match.
            /// Options match anywhere in argv, commands and arguments the first positional token.
            /// </summary>
            public List<string> Match(List<string> left, Dictionary<string, object> values)
            {
                switch (Type)
                {
                    case NodeType.Leaf:
                        if (Kind == LeafKind.Option)
                        {
                            var index = left.IndexOf(Name);
                            if (index < 0) return null;
                            values[Name] = true;
                            return left.Where((t, i) => i != index).ToList();
                        }
                        var position = left.FindIndex(t => !t.StartsWith("-") || t == "-");
                        if (position < 0) return null;
                        if (Kind == LeafKind.Command && left[position] != Name) return null;
                        values[Name] = Kind == LeafKind.Command ? (object)true : left[position];
                        return left.Where((t, i) => i != position).ToList();
                    case NodeType.Required:
                        var attempt = new Dictionary<string, object>(values);
                        foreach (var child in Children)
                        {
                            left = child.Match(left, attempt);
                            if (left == null) return null;
                        }
                        foreach (var pair in attempt) values[pair.Key] = pair.Value;
                        return left;
                    case NodeType.Optional:
                        foreach (var child in Children.SelectMany(c => c.Type == NodeType.Required ? c.Children : new List<Node> { c }))
                        {
                            left = child.Match(left, values) ?? left;
                        }
                        return left;
                    default:
                        foreach (var child in Children)
                        {
                            var outcome = child.Match(left, values);
                            if (outcome != null) return outcome;
                        }
                        return null;
                }
            }
        }
    }

    public class ValueObject
    {
        public ValueObject(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public bool IsTrue => Value is bool b && b;

        public override string ToString()
        {
            return Value?.ToString();
        }
    }

    public class DocoptExitException : Exception
    {
        public DocoptExitException(string message) : base(message)
        {
        }
    }
}
