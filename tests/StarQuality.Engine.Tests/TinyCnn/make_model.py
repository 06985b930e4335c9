"""Makes the tests' tiny stand-in CNN model.onnx (P(bad) rises with mean patch brightness)."""
import os
import onnx
from onnx import TensorProto, helper

# logit0 ("good") = 0; logit1 ("bad") = 20 * (mean brightness - 0.25)
B = helper.make_tensor("B", TensorProto.FLOAT, [3, 2], [0.0, 20.0 / 3] * 3)
C = helper.make_tensor("C", TensorProto.FLOAT, [2], [0.0, -20.0 * 0.25])

nodes = [
    helper.make_node("GlobalAveragePool", ["input"], ["pooled"]),
    helper.make_node("Flatten", ["pooled"], ["flat"], axis=1),
    helper.make_node("Gemm", ["flat", "B", "C"], ["logits"]),
]
graph = helper.make_graph(
    nodes,
    "tiny_cnn",
    [helper.make_tensor_value_info("input", TensorProto.FLOAT, ["N", 3, 32, 32])],
    [helper.make_tensor_value_info("logits", TensorProto.FLOAT, ["N", 2])],
    initializer=[B, C],
)
model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)])
model.ir_version = 8
onnx.checker.check_model(model)
onnx.save(model, os.path.join(os.path.dirname(os.path.abspath(__file__)), "model.onnx"))
