/*
 * Names the three states a prompt run can be in.
 */
namespace LorneRia.App.Models;

public enum PrompterRunState
{
    Idle,
    Running,
    Paused
}
