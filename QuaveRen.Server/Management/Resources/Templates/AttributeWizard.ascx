<%@ Control Language="C#" LinePragmas="false" %>
<%@ Register TagPrefix="me" Namespace="QuaveRen.Server.Management.Controls.ModelEditorImpl" Assembly="QuaveRen.Server" %>
<div class="sw-attribute-wizard">
    <div cid="step0">
        <div class="sw-field"><label>%AttributeWizard_Name%</label> <input type="text" cid="name" /></div>
        <div class="sw-field"><label>%AttributeWizard_Description%</label> <input type="text" cid="description" /></div>
        <p>%AttributeWizard_Question%</p>
        <div class="sw-field"><label><input type="radio" name="attributeWizardWay" cid="way" value="column" checked="checked" /> <b>%AttributeWizard_DatabaseField_OptionTitle%</b></label><br />%AttributeWizard_DatabaseField_OptionDescription%</div>
        <div class="sw-field"><label><input type="radio" name="attributeWizardWay" cid="way" value="related" /> <b>%AttributeWizard_RelatedEntity_OptionTitle%</b></label><br />%AttributeWizard_RelatedEntity_OptionDescription%</div>
        <div class="sw-field"><label><input type="radio" name="attributeWizardWay" cid="way" value="expression" /> <b>%AttributeWizard_SQLExpression_OptionTitle%</b></label><br />%AttributeWizard_SQLExpression_OptionDescription%</div>
    </div>
    <div cid="step1" style="display:none">
        <div cid="page-column"><me:ColumnSelector ID="_columnSelector" runat="server" /></div>
        <div cid="page-related"><p>%AttributeWizard_RelatedEntityStepLabel%</p><me:AttributeSelector ID="_attributeSelector" runat="server" /></div>
        <div cid="page-expression"><me:AttributeExpressionEditor ID="_editor" runat="server" /></div>
    </div>
</div>
