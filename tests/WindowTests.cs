/*
 * Drives the stats window through key, click, type and scroll commands and compares the drawn
 * lines. The tests cover its tabs, filters, sorting and search, typing the toggle key into the
 * search field, and the player and camera taking no input while the window is open. Window runs
 * the commands, adds show, and returns the drawn lines without the status line that show always
 * ends with.
 */
using System;
using System.Linq;
using Xunit;

namespace BuildStats.Tests
{
    public class WindowTests : Game
    {
        [Fact]
        public void TheWindowShowsTabsFilterSearchAndSorting()
        {
            // The floor costs one stone. Besides Astrid's two walls and floor, the world holds a
            // wall by creator 100, who appears as "Unknown 1".
            Play("piece floor $floor Stone:1", "built 100 wall", "player 7 Astrid", "give Wood 20", "give Stone 5", "host Window", "wait 1",
                 "place wall", "place wall", "place floor", "craft Sword", "wait 3");

            Assert.DoesNotContain("Build stats", Play("key Escape", "key F7", "show"));
            // Rows are sorted by Total, largest first, a zero shows as "-", and All sums each
            // column.
            Assert.Equal(new[]
            {
                "Build stats | x",
                "Things built | Resources used | Crafted | Search...",
                "Piece | Astrid | Unknown 1 | ▼ Total",
                "$wall | 2 | 1 | 3",
                "$floor | 1 | - | 1",
                "All | 3 | 1 | 4",
                "All players on this world. Kept by the server. | F7 or Esc to close",
            }, Window("key Escape", "key F7"));

            // Clicking a column sorts it ascending, clicking again descending, and clicking Total
            // goes back to the default order.
            Assert.Equal(new[] { "Piece ▲ | Astrid | Unknown 1 | Total", "$floor | 1 | - | 1", "$wall | 2 | 1 | 3" }, Window("click Piece").Skip(2).Take(3));
            Assert.Equal(new[] { "Piece ▼ | Astrid | Unknown 1 | Total", "$wall | 2 | 1 | 3" }, Window("click Piece ▲").Skip(2).Take(2));
            Assert.Equal(new[] { "Piece | Astrid | Unknown 1 | ▼ Total", "$wall | 2 | 1 | 3" }, Window("click Total").Skip(2).Take(2));

            // Astrid's 7 wood is 2 walls at 2 each plus 3 for the sword, and her 2 stone is 1 for
            // the floor and 1 for the sword.
            Assert.Equal(new[] { "$wood | 7 | 2 | 9", "$stone | 2 | - | 2" }, Window("click Resources used").Skip(3).Take(2));
            Assert.Equal(new[] { "$wood | 4 | 2 | 6", "$stone | 1 | - | 1" }, Window("click Building").Skip(3).Take(2));
            Assert.Equal(new[] { "$wood | 3 | - | 3", "$stone | 1 | - | 1" }, Window("click Crafting").Skip(3).Take(2));
            // The search matches $stone only, and the All row sums just the matching rows.
            Assert.Equal(new[] { "$stone | 1 | - | 1", "All | 1 | - | 1" }, Window("type sto").Skip(3).Take(2));
            Assert.Contains("Nothing matches \"stox\".", Window("type stox"));
            // An empty type clears the search before the filter and tab are set back.
            Assert.Equal(new[] { "Weapons | 1 | - | 1" }, Window("type", "click All", "click Crafted").Skip(3).Take(1));

            // The tab, filter, sort and search are kept for the next open, so they end as they began.
            Assert.DoesNotContain("Build stats", Play("click Things built", "key Escape", "show"));
        }

        [Fact]
        public void TheToggleKeyTypedInTheSearchFieldDoesNotCloseTheWindow()
        {
            // With the search field focused, F goes into the text and the following F7 is taken as
            // typing, not as the toggle.
            Play("player 7 Astrid", "join Typing", "key F7", "type F", "key F7");
            Assert.Contains("Build stats | x", Play("show"));

            Assert.DoesNotContain("Build stats", Play("type", "click x", "show"));
        }

        [Fact]
        public void WhileTheWindowIsOpenThePlayerAndCameraTakeNoInput()
        {
            Play("player 7 Astrid", "join Input", "wait 1");
            // Ten frames after joining, the player and camera take input with the pointer locked.
            Assert.EndsWith("player input: yes, camera input: yes, pointer: locked, menu: closed, camera distance: 4\n", Play("show"));

            // While the window is open the scroll does not zoom: the distance stays 4.
            Assert.EndsWith("player input: no, camera input: no, pointer: free, menu: closed, camera distance: 4\n", Play("key F7", "scroll 2", "show"));

            // Once the window is closed the same scroll zooms in to 2, and nothing but the status
            // line is drawn.
            Assert.Equal("player input: yes, camera input: yes, pointer: locked, menu: closed, camera distance: 2\n", Play("key Escape", "scroll 2", "show"));
        }

        // The window's lines, without the line on input that follows them.
        private string[] Window(params string[] commands)
        {
            string[] lines = Play(commands.Append("show").ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // The last line is show's status line; Split has already dropped the empty piece after
            // the final newline.
            return lines.Take(lines.Length - 1).ToArray();
        }
    }
}
