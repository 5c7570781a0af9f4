// Stand-in for the exports of the native FsAecBase.dbx that the C++/CLI wrappers of FsAecBaseMgd (037) call:
// declared here for the managed side only. The native module is not part of this build; a call reaches
// DllImport and fails with DllNotFoundException, which is what happens when the module is not loaded.
// Compiled into 037 because the callers name them as members of their own classes.
using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using SoldaTor.CAD.AecEntity;

#pragma warning disable CS0649, IDE1006
internal static class FsAecBaseNative
{
    internal const string Dll = "FsAecBase.dbx";
}

internal static unsafe class NativeWrapper
{
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool AecPanel_SetOuterLoopFromPoints(AecPanel* panel, AcGePoint2d* points, double* bulges, int count);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool AecPanel_SetLoopFromPointsAt(AecPanel* panel, int loopIndex, AcGePoint2d* points, double* bulges, int count);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void DataNode_Release(DataNode* node);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void AecPanel_GetActualDimensions(AecPanel* panel, PanelActualDimensionsMgd* dimensions);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void AecLayoutBoundary_SetBoundaryType(AecLayoutBoundary* boundary, int type);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool AecLayoutBoundary_GetShowTitle(AecLayoutBoundary* boundary);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void AecLayoutBoundary_SetShowTitle(AecLayoutBoundary* boundary, bool show);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* AecLayoutBoundary_GetTitleContent(AecLayoutBoundary* boundary);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void AecLayoutBoundary_SetTitleContent(AecLayoutBoundary* boundary, char* text);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void AecLayoutBoundary_GetTitlePosition(AecLayoutBoundary* boundary, double* xyz);
    [DllImport(FsAecBaseNative.Dll)] internal static extern double AecLayoutBoundary_GetTitleHeight(AecLayoutBoundary* boundary);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void AecLayoutBoundary_GetTitleDirection(AecLayoutBoundary* boundary, double* xyz);
    [DllImport(FsAecBaseNative.Dll)] internal static extern long AecLayoutBoundary_GetTextStyleHandle(AecLayoutBoundary* boundary);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool AecLayoutBoundary_GetShowAnchor(AecLayoutBoundary* boundary);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void AecLayoutBoundary_GetAnchor(AecLayoutBoundary* boundary, double* xyz);
    [DllImport(FsAecBaseNative.Dll)] internal static extern double AecLayoutBoundary_GetAnchorSize(AecLayoutBoundary* boundary);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void* global_acd(AecLayoutBoundary* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void* global_acc(void* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern int global_afu(AecOverlapLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_aft(AecOverlapLine* a0, OverlapDirection a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern double global_afs(AecOverlapLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_afr(AecOverlapLine* a0, double a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern double global_afq(AecOverlapLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_afp(AecOverlapLine* a0, double a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern int global_afo(AecOverlapLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_afn(AecOverlapLine* a0, OverlapDrawOptions a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool global_afm(AecOverlapLine* a0, OverlapDrawOptions a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* global_afl(AecOverlapLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_afk(AecOverlapLine* a0, char* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* global_afj(AecOverlapLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_afi(AecOverlapLine* a0, char* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* global_afh(AecOverlapLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_afg(AecOverlapLine* a0, char* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* global_aff(AecOverlapLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_afe(AecOverlapLine* a0, char* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern int global_afd(AecOverlapLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_afc(AecOverlapLine* a0, int a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern int global_afb(AecOverlapLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_afa(AecOverlapLine* a0, int a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern int global_aez(AecOverlapLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_aey(AecOverlapLine* a0, int a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern int global_aex(AecOverlapLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_aew(AecOverlapLine* a0, int a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd global_vn(string a0, AecOverlapLine* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd global_vo(string a0, AecOverlapLine* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_vp(AecOverlapLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd global_vq(string a0, AecOverlapLine* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool global_vr(string a0, AecOverlapLine* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* global_aev(AecOverlapLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_aeu(AecOverlapLine* a0, char* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* global_aet(AecOverlapLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_aes(AecOverlapLine* a0, char* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* global_aer(AecOverlapLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_aeq(AecOverlapLine* a0, char* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern AcDbPolyline* global_aep(AecOverlapLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern AcDbPolyline* global_aeo(AecOverlapLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd global_wo(string a0, AecPanel* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd global_wp(string a0, AecPanel* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_wq(AecPanel* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd global_wr(string a0, AecPanel* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool global_ws(string a0, AecPanel* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool global_ant(AecPanel* a0, AcDbPolyline* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern int global_anm(AecPanel* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_amy(AecPanel* a0, int a1, AcDbPolyline* a2);
    [DllImport(FsAecBaseNative.Dll)] internal static extern int global_amr(AecPanel* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern int global_amt(AecPanel* a0, int a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_amv(AecPanel* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool global_amu(AecPanel* a0, bool a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool global_ane(AecPanel* a0, DbxPanel.TextLabelType a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool global_anc(AecPanel* a0, DbxPanel.TextLabelType a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool global_aln(AecPanel* a0, DbxPanel.TextLabelType a1, DbxPanel.TextDirectionMode a2);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool global_all(AecPanel* a0, DbxPanel.TextLabelType a1, double a2);
    [DllImport(FsAecBaseNative.Dll)] internal static extern AcDbText* global_alp(AecPanel* a0, DbxPanel.TextLabelType a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool global_alo(AecPanel* a0, DbxPanel.TextLabelType a1, AcDbText* a2);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool global_amo(AecPanel* a0, double a1, bool a2);
    [DllImport(FsAecBaseNative.Dll)] internal static extern double global_amn(AecPanel* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool global_amm(AecPanel* a0, double a1, bool a2);
    [DllImport(FsAecBaseNative.Dll)] internal static extern double global_aml(AecPanel* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern RoofGeometryStatusMgd global_amj(AecPanel* a0, double a1, bool a2);
    [DllImport(FsAecBaseNative.Dll)] internal static extern RoofGeometryStatusMgd global_ami(AecPanel* a0, double a1, bool a2);
    [DllImport(FsAecBaseNative.Dll)] internal static extern RoofGeometryStatusMgd global_amg(AecPanel* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* global_ame(AecPanel* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_amd(AecPanel* a0, char* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* global_amc(AecPanel* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_amb(AecPanel* a0, char* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* global_ama(AecPanel* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_alz(AecPanel* a0, char* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* global_aly(AecPanel* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_alx(AecPanel* a0, char* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* global_alw(AecPanel* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* global_alu(AecPanel* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_als(AecPanel* a0, bool a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool global_alk();
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool global_alj(bool a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void global_alh();
}

internal unsafe partial class Module1
{
    [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd uo(string a0, AecRectOpening* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd up(string a0, AecRectOpening* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd ur(string a0, AecRectOpening* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void uq(AecRectOpening* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool us(string a0, AecRectOpening* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern AecRectOpening.AnchorPosType abs(AecRectOpening* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void abr(AecRectOpening* a0, AecRectOpening.AnchorPosType a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern double abq(AecRectOpening* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void abp(AecRectOpening* a0, double a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern double abo(AecRectOpening* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void abn(AecRectOpening* a0, double a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern double aef(AecDivisionLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void aee(AecDivisionLine* a0, double a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern double aed(AecDivisionLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void aec(AecDivisionLine* a0, double a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern double aeb(AecDivisionLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void aea(AecDivisionLine* a0, double a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern DrawOptions adz(AecDivisionLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void ady(AecDivisionLine* a0, DrawOptions a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool adx(AecDivisionLine* a0, DrawOptions a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* adw(AecDivisionLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* adu(AecDivisionLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* ads(AecDivisionLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* adq(AecDivisionLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern int ado(AecDivisionLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void adn(AecDivisionLine* a0, int a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern int adm(AecDivisionLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void adl(AecDivisionLine* a0, int a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern int adk(AecDivisionLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void adj(AecDivisionLine* a0, int a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern int adi(AecDivisionLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void adh(AecDivisionLine* a0, int a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd vi(string a0, AecDivisionLine* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd vj(string a0, AecDivisionLine* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void vk(AecDivisionLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd vl(string a0, AecDivisionLine* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern bool vm(string a0, AecDivisionLine* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* adg(AecDivisionLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void adf(AecDivisionLine* a0, char* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* ade(AecDivisionLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void adc(AecDivisionLine* a0, char* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern char* adb(AecDivisionLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern void ada(AecDivisionLine* a0, char* a1);
    [DllImport(FsAecBaseNative.Dll)] internal static extern AcDbPolyline* acz(AecDivisionLine* a0);
    [DllImport(FsAecBaseNative.Dll)] internal static extern AcDbPolyline* acy(AecDivisionLine* a0);
}

namespace SoldaTor.CAD.AecEntity
{
    public unsafe partial class AecCircleOpeningMgd
    {
        [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd AecCircleOpening_AddNode(string a0, AecCircleOpening* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd AecCircleOpening_GetNode(string a0, AecCircleOpening* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecCircleOpening_LoadFromNode(AecCircleOpening* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd AecCircleOpening_GetOrCreateNode(string a0, AecCircleOpening* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern bool AecCircleOpening_HasNode(string a0, AecCircleOpening* a1);
    }

    public unsafe partial class AecShouBianLineMgd
    {
        [DllImport(FsAecBaseNative.Dll)] internal static extern int AecShouBianLine_GetVertexCount(AecShouBianLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern Acad.ErrorStatus AecShouBianLine_SetBulgeAt(AecShouBianLine* a0, int a1, double a2);
        [DllImport(FsAecBaseNative.Dll)] internal static extern Acad.ErrorStatus AecShouBianLine_RemoveVertex(AecShouBianLine* a0, int a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern Acad.ErrorStatus AecShouBianLine_SetFromPolyline(AecShouBianLine* a0, AcDbPolyline* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern bool AecShouBianLine_GetIsClosed(AecShouBianLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern Acad.ErrorStatus AecShouBianLine_SetIsClosed(AecShouBianLine* a0, bool a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern double AecShouBianLine_GetIndentLeft(AecShouBianLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern Acad.ErrorStatus AecShouBianLine_SetIndentLeft(AecShouBianLine* a0, double a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern double AecShouBianLine_GetIndentRight(AecShouBianLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern Acad.ErrorStatus AecShouBianLine_SetIndentRight(AecShouBianLine* a0, double a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern bool AecShouBianLine_GetIsStandalone(AecShouBianLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecShouBianLine_SetIsStandalone(AecShouBianLine* a0, bool a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern int AecShouBianLine_GetDrawOptions(AecShouBianLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecShouBianLine_SetDrawOptions(AecShouBianLine* a0, ShouBianDrawOptions a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern bool AecShouBianLine_IsDrawOptionEnabled(AecShouBianLine* a0, ShouBianDrawOptions a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern char* AecShouBianLine_GetLineLayerName(AecShouBianLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecShouBianLine_SetLineLayerName(AecShouBianLine* a0, char* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern char* AecShouBianLine_GetTextLayerName(AecShouBianLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecShouBianLine_SetTextLayerName(AecShouBianLine* a0, char* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern int AecShouBianLine_GetLineColorIndex(AecShouBianLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecShouBianLine_SetLineColorIndex(AecShouBianLine* a0, int a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern int AecShouBianLine_GetBoundaryColorIndex(AecShouBianLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecShouBianLine_SetBoundaryColorIndex(AecShouBianLine* a0, int a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern int AecShouBianLine_GetTextColorIndex(AecShouBianLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecShouBianLine_SetTextColorIndex(AecShouBianLine* a0, int a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern char* AecShouBianLine_GetShouBianJsonStr(AecShouBianLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecShouBianLine_SetShouBianJsonStr(AecShouBianLine* a0, char* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern int AecShouBianLine_GetTextLabelCount(AecShouBianLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd AecShouBianLine_AddNode(string a0, AecShouBianLine* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd AecShouBianLine_GetNode(string a0, AecShouBianLine* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecShouBianLine_LoadFromNode(AecShouBianLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd AecShouBianLine_GetOrCreateNode(string a0, AecShouBianLine* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern bool AecShouBianLine_HasNode(string a0, AecShouBianLine* a1);
    }

    public unsafe partial class AecStructuralLineMgd
    {
        [DllImport(FsAecBaseNative.Dll)] internal static extern double AecStructuralLine_GetMemberWidthLeft(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecStructuralLine_SetMemberWidthLeft(AecStructuralLine* a0, double a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern double AecStructuralLine_GetMemberWidthRight(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecStructuralLine_SetMemberWidthRight(AecStructuralLine* a0, double a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern double AecStructuralLine_GetIndentLeft(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecStructuralLine_SetIndentLeft(AecStructuralLine* a0, double a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern double AecStructuralLine_GetIndentRight(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecStructuralLine_SetIndentRight(AecStructuralLine* a0, double a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern int AecStructuralLine_GetMemberType(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecStructuralLine_SetMemberType(AecStructuralLine* a0, StructuralMemberType a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern int AecStructuralLine_GetDrawOptions(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecStructuralLine_SetDrawOptions(AecStructuralLine* a0, StructuralDrawOptions a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern bool AecStructuralLine_IsDrawOptionEnabled(AecStructuralLine* a0, StructuralDrawOptions a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern char* AecStructuralLine_GetJieDianTextLayerName(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecStructuralLine_SetJieDianTextLayerName(AecStructuralLine* a0, char* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern char* AecStructuralLine_GetJieDianBoundaryLayerName(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecStructuralLine_SetJieDianBoundaryLayerName(AecStructuralLine* a0, char* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern char* AecStructuralLine_GetShouBianTextLayerName(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecStructuralLine_SetShouBianTextLayerName(AecStructuralLine* a0, char* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern char* AecStructuralLine_GetShouBianLineLayerName(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecStructuralLine_SetShouBianLineLayerName(AecStructuralLine* a0, char* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern int AecStructuralLine_GetJieDianTextColorIndex(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecStructuralLine_SetJieDianTextColorIndex(AecStructuralLine* a0, int a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern int AecStructuralLine_GetJieDianBoundaryColorIndex(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecStructuralLine_SetJieDianBoundaryColorIndex(AecStructuralLine* a0, int a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern int AecStructuralLine_GetShouBianTextColorIndex(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecStructuralLine_SetShouBianTextColorIndex(AecStructuralLine* a0, int a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern int AecStructuralLine_GetShouBianLineColorIndex(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecStructuralLine_SetShouBianLineColorIndex(AecStructuralLine* a0, int a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd AecStructuralLine_AddNode(string a0, AecStructuralLine* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd AecStructuralLine_GetNode(string a0, AecStructuralLine* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecStructuralLine_LoadFromNode(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd AecStructuralLine_GetOrCreateNode(string a0, AecStructuralLine* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern bool AecStructuralLine_HasNode(string a0, AecStructuralLine* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern char* AecStructuralLine_GetNodeBasicInfoJsonStr(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecStructuralLine_SetNodeBasicInfoJsonStr(AecStructuralLine* a0, char* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern char* AecStructuralLine_GetShouBianJsonStr(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecStructuralLine_SetShouBianJsonStr(AecStructuralLine* a0, char* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern char* AecStructuralLine_GetAccessoryJsonStr(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecStructuralLine_SetAccessoryJsonStr(AecStructuralLine* a0, char* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern AcDbPolyline* AecStructuralLine_CreateCenterPolyline(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern AcDbPolyline* AecStructuralLine_CreateMemberBoundaryPolyline(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern AcDbPolyline* AecStructuralLine_CreateIndentLineLeft(AecStructuralLine* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern AcDbPolyline* AecStructuralLine_CreateIndentLineRight(AecStructuralLine* a0);
    }

    public unsafe partial class AecSteelMemberMgd
    {
        [DllImport(FsAecBaseNative.Dll)] internal static extern double AecSteelMember_GetLeftWidth(AecSteelMember* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecSteelMember_SetLeftWidth(AecSteelMember* a0, double a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern double AecSteelMember_GetRightWidth(AecSteelMember* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecSteelMember_SetRightWidth(AecSteelMember* a0, double a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern double AecSteelMember_GetTotalWidth(AecSteelMember* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecSteelMember_SetWidths(AecSteelMember* a0, double a1, double a2);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecSteelMember_SetCenteredWidth(AecSteelMember* a0, double a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern int AecSteelMember_GetKind(AecSteelMember* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecSteelMember_SetKind(AecSteelMember* a0, SteelMemberKind a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern int AecSteelMember_GetDisplayOptions(AecSteelMember* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecSteelMember_SetDisplayOptions(AecSteelMember* a0, SteelMemberDisplayOptions a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern bool AecSteelMember_IsDisplayOptionEnabled(AecSteelMember* a0, SteelMemberDisplayOptions a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern AcDbPolyline* AecSteelMember_CreateAxisPolyline(AecSteelMember* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern AcDbPolyline* AecSteelMember_CreateOutlinePolyline(AecSteelMember* a0);
    }

    public unsafe partial class AecPolyOpeningMgd
    {
        [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd AecPolyOpening_AddNode(string a0, AecPolyOpening* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd AecPolyOpening_GetNode(string a0, AecPolyOpening* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecPolyOpening_LoadFromNode(AecPolyOpening* a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern AecDataNodeMgd AecPolyOpening_GetOrCreateNode(string a0, AecPolyOpening* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern bool AecPolyOpening_HasNode(string a0, AecPolyOpening* a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecPolyOpening_SetDisplayAidTitleVisible(AecPolyOpening* a0, bool a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecPolyOpening_SetCenterCrossVisible(AecPolyOpening* a0, bool a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecPolyOpening_SetSegmentLabelsInInspectModeVisible(AecPolyOpening* a0, bool a1);
        [DllImport(FsAecBaseNative.Dll)] internal static extern void AecPolyOpening_SetInspectMode(bool a0);
        [DllImport(FsAecBaseNative.Dll)] internal static extern bool AecPolyOpening_IsInspectMode();
    }
}
