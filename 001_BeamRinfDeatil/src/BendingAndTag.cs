/*
 * An external command in the global namespace whose Execute does nothing and reports success.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI.Macros;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

public class BendingAndTag : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // No transaction is opened, and message is left unchanged.
        return Result.Succeeded;
    }
}
