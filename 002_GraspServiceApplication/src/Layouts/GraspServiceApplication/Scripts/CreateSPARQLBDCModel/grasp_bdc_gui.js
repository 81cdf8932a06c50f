/* The BDC model page (CreateSPARQLBDCModel.aspx). ASPNETObjs holds the page's controls as jQuery
 * objects, named as in the page's code, and the query editor bdc_cm_sparql (CodeMirror, which
 * writes the query back into its text area when the form posts). The buttons post back; here the
 * endpoint URL is checked (GRASP.BDC, bdc_sparql.js) when the page opens and when it changes, and
 * the results' count, the raw response and the model file are offered only while there are
 * columns to type; else the "no results" texts show. */
var GRASP = GRASP || {};
GRASP.BDC_GUI = function (ASPNETObjs) {
    var o = ASPNETObjs;

    function checkEndpoint() {
        var url = jQuery.trim(o.bdc_endpoint_url.val());
        if (url === '' || !GRASP.BDC) {
            o.bdc_query_error_label.text('');
            return;
        }
        GRASP.BDC.checkEndpoint(url, function (ok) {
            GRASP.BDC.showEndpointCheck(o.bdc_query_error_label, ok);
        });
    }

    this.init = function () {
        // the last query answered when its columns are there to type (a failed one clears them)
        var answered = o.bdc_variable_mapping.find('select').length > 0;
        o.bdc_no_results_text.toggle(!answered);
        o.bdc_no_results_text2.toggle(!answered);
        o.bdc_sparqlxml_results.toggle(answered);
        if (!answered) o.bdc_result_info.text('');
        o.bdc_createBDCFile.prop('disabled', !answered);
        o.bdc_endpoint_url.change(checkEndpoint);
        checkEndpoint();
    };
};
