using Autodesk.Revit.DB;
using PipingManager.Utils;
using System.Collections.Generic;
using System.Linq;

namespace PipingManager.Actions
{
    /// <summary>
    /// Colours elements in the active view only; model elements and other views keep their
    /// graphics.
    /// </summary>
    public class ActionColor
    {
        /// <summary>
        /// 여러 개의 Element에 특정 색상을 일괄 적용합니다.
        /// </summary>
        /// <param name="doc">Revit Document</param>
        /// <param name="elementIds">ElementId의 리스트</param>
        /// <param name="color">적용할 색상</param>
        public static (bool, string) ApplyColorToElements(Document doc, ICollection<ElementId> elementIds, Color color)
        {
            // Overrides change the document, so they must run inside a transaction.
            return Transactions.ActionTransaction(
                doc,
                "Apply Color",
                () =>
                {
                    // OverrideGraphicSettings 객체 생성 및 설정
                    var overrideSettings = new OverrideGraphicSettings();

                    // 프로젝션 라인 색상 설정 (표면 색상을 효과적으로 변경)
                    overrideSettings.SetProjectionLineColor(color);

                    // 표면 채우기 패턴 ID 설정 (실선 채우기)
                    var solidFillPatternId = new FilteredElementCollector(doc)
                        .OfClass(typeof(FillPatternElement))
                        .Cast<FillPatternElement>()
                        .First(x => x.GetFillPattern() is { Target: FillPatternTarget.Drafting, IsSolidFill: true }).Id;
                    // The surface colour shows only with a fill pattern set, so the solid drafting
                    // pattern is looked up by kind, not by its localized name; without one First
                    // throws.
                    overrideSettings.SetSurfaceForegroundPatternId(solidFillPatternId);

                    // 표면 채우기 패턴 색상 설정
                    overrideSettings.SetSurfaceForegroundPatternColor(color);
                    // 표면 채우기 패턴 가시성 설정 (이 옵션이 적용되도록 필요)
                    overrideSettings.SetSurfaceForegroundPatternVisible(true);

                    // 여러 Element에 설정 적용
                    foreach (var id in Utils.Replicator.Replicate(doc, elementIds))
                    {
                        // 현재 활성화된 뷰에 설정 적용
                        doc.ActiveView.SetElementOverrides(id, overrideSettings);
                    }

                    // This value reaches the caller through ActionTransaction.
                    return (true, "Success");
                }
                );
        }
    }
}
