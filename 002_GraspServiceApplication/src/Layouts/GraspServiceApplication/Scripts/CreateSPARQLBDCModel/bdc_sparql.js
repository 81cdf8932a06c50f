/* The endpoint check of the BDC model page: CreateSPARQLBDCAjax's page method
 * checkIfEndpointIsValid answers whether a SPARQL endpoint answers a query. Its texts are
 * GRASP.lang's grasp_bdc_endpoint_ok and grasp_bdc_endpoint_not_ok (AdditionalHead). */
var GRASP = GRASP || {};
GRASP.BDC = {
    // Calls back with true when the endpoint at url answers, else with false.
    checkEndpoint: function (url, callback) {
        jQuery.ajax({
            type: 'POST',
            url: '/_layouts/GraspServiceApplication/CreateSPARQLBDCAjax.aspx/checkIfEndpointIsValid',
            data: JSON.stringify({ endpointURL: url }),
            contentType: 'application/json; charset=utf-8',
            dataType: 'json'
        }).then(function (answer) { callback(answer.d === true); }, function () { callback(false); });
    },

    // Shows the check's answer in the label (a jQuery object).
    showEndpointCheck: function (label, ok) {
        label.text(GRASP.lang[ok ? 'grasp_bdc_endpoint_ok' : 'grasp_bdc_endpoint_not_ok']).css('color', ok ? 'green' : 'red');
    }
};
