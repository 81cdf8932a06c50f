/* Loaded on every portal page (AdditionalHead). The search box of each term tree part suggests the
 * names of terms as the user types (GraspAjax's getTermNames, within the part's term store, group,
 * term set and term), from the second character on; a picked name is searched in the tree. The
 * search results' term refiner is not here: it rests on FacetNode and RefinementResult, which stay
 * out of the build (README). */
jQuery(function ($) {
    if (!$.ui || !$.ui.autocomplete || !window.GRASP || !GRASP.termTree) return;
    var lang = GRASP.lang || {};
    $('.grasp_term_tree_webpart').each(function () {
        var part = $(this), message = part.find('.grasp_message');
        function field(name) { return part.find('input[id$="' + name + '"]').val() || ''; }
        part.find('.grasp_term_tree_searchterm').autocomplete({
            minLength: 1,
            source: function (request, response) {
                message.text(request.term.length < 2 ? lang.grasp_enter_more_than_one_char : '');
                if (request.term.length < 2) return response([]);
                GRASP.termTree.call('getTermNames', {
                    termStoreId: field('grasp_term_tree_termstore'), groupId: field('grasp_term_tree_group'),
                    termSetId: field('grasp_term_tree_termset'), term: field('grasp_term_tree_term'), substring: request.term
                }).then(response, function (error) { message.text(error); response([]); });
            },
            select: function (event, ui) {
                $(this).val(ui.item.value);
                part.find('.grasp_term_tree_search_button').click();
            }
        });
    });
});
