using Xunit;

namespace Alrato.CAD.Kit.Tests
{
    public partial class HostCommandTests
    {
        const string BlockOfLines = "LINE\n0,0\n10,0\n\nLINE\n10,0\n10,10\n\nLINE\n10,10\n0,0\n\n" +
            "FsCadBlockCreate\nALL\nTRI\nPoint\n0,0\nConvert\nApply\n";

        // A block made from drawn lines (in ownership order, so without a draw order table) and a copy of it.
        [Fact]
        public void Block_create_makes_a_block_of_the_lines_and_copy_copies_it()
        {
            var (code, output, _) = Run(BlockOfLines + "FsCadBlockCopy\n23\nTRI2\nNew\nDeep\n20,0\nApply\nLIST\n");

            Assert.Equal(0, code);
            var list = After(output, "LIST");
            Assert.Contains("23 INSERT layer=0 extents 0,0,0 to 10,10,0", list);
            Assert.Contains("2A INSERT layer=0 extents 20,0,0 to 30,10,0", list);
            Assert.Contains("2 entities in model space.", list);
        }

        // The freshly created block has no draw order table yet; Apply makes one for its mask.
        [Fact]
        public void Block_background_masks_a_freshly_created_block()
        {
            var (code, output, _) = Run(BlockOfLines + "FsCadBlockBackground\n23\nPreserve\n0.01\n0.001\n\nApply\n");

            Assert.Equal(0, code);
            Assert.Contains("已向共享定义添加 1 个背景遮罩", output);
        }
    }
}
