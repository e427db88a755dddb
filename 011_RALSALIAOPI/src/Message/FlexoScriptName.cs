/*
 * Names the Flexo scripts that a message can refer to.
 */
namespace RALSALIA.OPI.Message
{
    public enum FlexoScriptName
    {
        rechargeScript,
        spendScript,
        balanceCheckScript,
        cancelScript,
        print_from_pos
    }
}
