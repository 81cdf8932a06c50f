/* TermStoreParentSelectDialog.aspx: picks parent terms for a term into the basket (filled from the
 * dialog's terms parameter) and hands them back as "label|id;label|id", the same form. */
$(function () {
    var T = GRASP.termTree;
    var basket = $('[id$=tss_basket]'), terms = T.basket(basket);
    var termStoreId = $('[id$=tss_termstoreguid]').val();
    var termId = $('[id$=tss_selectedterm]').val();

    if (termStoreId && termId) {
        T.create('#grasp_tree', { termStoreId: termStoreId, root: T.path(termStoreId, T.EMPTY, termId), termId: termId, pick: terms.add });
    }
    $('[id$=tss_dialog_ok_button]').click(function (e) { e.preventDefault(); terms.ok(); });
    $('[id$=tss_dialog_cancel_button]').click(function (e) { e.preventDefault(); terms.cancel(); });
});
