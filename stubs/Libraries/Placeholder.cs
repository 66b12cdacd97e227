// Stand-in for the maker's libraries: filled by the files beside this one.
namespace ValteVikStubs { internal static class Placeholder { } }
