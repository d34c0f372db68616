/*
 * Lists where on the output the reading line may sit.
 */
namespace LorneRia.App.Models;

public enum PrompterReadLinePlacement
{
    Top,
    Middle,
    Bottom,
    Center
}
