using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BradaLin.Core
{
    /// <summary>What the worker's describe answers: its folders, its sections and the card operations.</summary>
    public sealed class Described
    {
        public DescribedPaths Paths { get; set; } = new();
        public DescribedLayout Layout { get; set; } = new();
        public List<Node> CardOperations { get; set; } = new();
    }

    public sealed class DescribedPaths
    {
        public string Input { get; set; } = "";
        public string Output { get; set; } = "";
    }

    public sealed class DescribedLayout
    {
        public List<Section> Sections { get; set; } = new();
        public List<Node> Service { get; set; } = new();
        public List<Node> Folders { get; set; } = new();
        /// <summary>Ids of fields whose value every page shares.</summary>
        public List<string> Shared { get; set; } = new();
    }

    /// <summary>One section of the window: a row button and its pages.</summary>
    public sealed class Section
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string TitleRu { get; set; } = "";
        [JsonIgnore] public string Name => Words.Pick(TitleRu, Title);
        public string About { get; set; } = "";
        public string AboutRu { get; set; } = "";
        [JsonIgnore] public string Line => Words.Pick(AboutRu, About);
        public List<Page> Pages { get; set; } = new();
    }
}
