<%@ Control Language="C#" LinePragmas="false" %>
<div class="sw-LicenseWizard">
    <div class="sw-wizard-step" data-step="0">
        <div class="sw-field"><label>%LicenseWizard_ProductKey%</label> <input type="text" class="sw-product-key" /></div>
    </div>
    <div class="sw-wizard-step" data-step="1" style="display: none">
        <div class="sw-field"><label>%LicenseWizard_ActivationKey%</label> <input type="text" class="sw-activation-key" readonly="readonly" /></div>
        <div class="sw-field"><label>%LicenseWizard_LicenseKey%</label> <input type="text" class="sw-license-key" /></div>
    </div>
</div>
