/*
 * Classifies what a product target set holds, with Ambiguous for unclear cases.
 */
namespace AIVideoStudio.Core.Services;

public enum TargetSetMode
{
    SingleProduct,
    ProductSet,
    CompleteLook,
    ProductPlusLook,
    AnglesOfOneProduct,
    Ambiguous
}
