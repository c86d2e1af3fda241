define(['loading', 'emby-input', 'emby-button', 'emby-checkbox'], function (loading) {
    'use strict';

    // Plugin.Id in src/WelvaLix.cs.
    var pluginId = 'b549b12f-8312-4efb-81b0-92f00b83c8eb';

    return function (view) {
        view.addEventListener('viewshow', function () {
            loading.show();
            ApiClient.getPluginConfiguration(pluginId).then(function (config) {
                view.querySelector('#txtEmbyToken').value = config.EmbyToken || '';
                view.querySelector('#chkAllowAutomaticTranslation').checked = config.AllowAutomaticTranslation === true;
                loading.hide();
            });
        });

        view.querySelector('form').addEventListener('submit', function (e) {
            e.preventDefault();
            loading.show();
            ApiClient.getPluginConfiguration(pluginId).then(function (config) {
                config.EmbyToken = view.querySelector('#txtEmbyToken').value;
                config.AllowAutomaticTranslation = view.querySelector('#chkAllowAutomaticTranslation').checked;
                ApiClient.updatePluginConfiguration(pluginId, config).then(function (result) {
                    Dashboard.processPluginConfigurationUpdateResult(result);
                });
            });
            return false;
        });
    };
});
