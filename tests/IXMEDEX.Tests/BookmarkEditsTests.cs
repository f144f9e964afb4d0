namespace IXMEDEX.Tests;

public class BookmarkEditsTests
{
    static Bookmark B(string name, params string[] folder) => new(name == "" ? "" : "https://" + name + ".example/", name, folder.Length == 0 ? null : folder);
    static string Show(List<Bookmark> list) => string.Join(" ", list.Select(b => b.Title + "@" + string.Join('/', BookmarkEdits.PathOf(b))));

    readonly Bookmark r = B("r"), a = B("a", "A"), ab = B("ab", "A", "B"), abd = B("abd", "A", "B", "D"), abx = B("abx", "A", "Bx"), x = B("x", "X");

    [Fact]
    public void MoveLandsAtTheFolderEndOrBeforeTheMark()
    {
        List<Bookmark> list = [r, a, ab, x];
        BookmarkEdits.Move(list, r, ["A"]);
        Assert.Equal("a@A ab@A/B r@A x@X", Show(list));
        BookmarkEdits.Move(list, x, ["A"], before: a);
        Assert.Equal("x@A a@A ab@A/B r@A", Show(list));
        BookmarkEdits.Move(list, B("gone"), ["A"]);
        Assert.Equal(4, list.Count);
    }

    [Fact]
    public void AllFoldersListsParentsFirstOnce()
        => Assert.Equal(new[] { "", "A", "A/B", "A/B/D", "M", "A/Bx" },
            BookmarkEdits.AllFolders([r, abd, B("", "M"), ab, abx]).Select(p => string.Join('/', p)));

    [Fact]
    public void RenameTouchesOnlyThatFolderAndBelow()
    {
        List<Bookmark> list = [a, ab, abd, abx];
        BookmarkEdits.RenameFolder(list, ["A", "B"], "C");
        Assert.Equal("a@A ab@A/C abd@A/C/D abx@A/Bx", Show(list));
    }

    [Fact]
    public void MoveFolderTakesSubfoldersAndRefusesCycles()
    {
        List<Bookmark> list = [ab, abd, x, a];
        BookmarkEdits.MoveFolder(list, ["A", "B"], ["A", "B", "D"]);
        BookmarkEdits.MoveFolder(list, [], ["X"]);
        Assert.Equal("ab@A/B abd@A/B/D x@X a@A", Show(list));
        BookmarkEdits.MoveFolder(list, ["A", "B"], ["X"]);
        Assert.Equal("x@X ab@X/B abd@X/B/D a@A", Show(list));
    }

    [Fact]
    public void MoveFolderBeforeReordersAndRefusesAMarkInside()
    {
        List<Bookmark> list = [r, a, ab, x];
        BookmarkEdits.MoveFolderBefore(list, ["A"], ab);
        Assert.Equal("r@ a@A ab@A/B x@X", Show(list));
        BookmarkEdits.MoveFolderBefore(list, ["X"], r);
        Assert.Equal("x@X r@ a@A ab@A/B", Show(list));
    }
}
